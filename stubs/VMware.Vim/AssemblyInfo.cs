// Stand-in for the vSphere SDK: the tests read the in-memory vCenter's state directly.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("zenmerio.rdr.tests")]
