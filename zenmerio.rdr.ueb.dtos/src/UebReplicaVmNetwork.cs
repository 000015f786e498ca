/*
 * UebRootVmNetwork lists UebVmNetwork entries, each pairing a network_adapter string with a
 * network_connection string, plus an integer timestamp.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UebVmNetwork
    {
        public string network_adapter { get; set; }
        public string network_connection { get; set; }

    }

    public class UebRootVmNetwork
    {
        public List<UebVmNetwork> networks { get; set; }
        public int timestamp { get; set; }
    }
}
