/*
 * Describes one replica: integer replica_id and instance_id, name and guid strings, current_state
 * as free text, valid, disabled and grandclient flags, an integer live_time, and the hypervisor's
 * name and type.
 */
namespace zenmerio.rdr.ueb.dtos
{
    public class UebReplica
    {
        public int replica_id { get; set; }
        public int instance_id { get; set; }
        public string replica_name { get; set; }
        public string replica_guid { get; set; }
        public string current_state { get; set; }
        public bool valid { get; set; }
        public bool disabled { get; set; }
        public int live_time { get; set; }
        public bool grandclient { get; set; }
        public string hypervisor_name { get; set; }
        public string hypervisor_type { get; set; }
    }
}
