/*
 * UebRootReplica holds a list of Datum entries and a timestamp; each Datum groups one system's
 * replicas under its id and name.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class Datum
    {
        public int system_id { get; set; }
        public string system_name { get; set; }
        public List<UebReplica> replicas { get; set; }
    }

    public class UebRootReplica
    {
        public List<Datum> data { get; set; }
        public int timestamp { get; set; }
    }
}
