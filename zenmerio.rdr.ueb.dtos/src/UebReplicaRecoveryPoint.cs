/*
 * UebRootReplicaRecoveryPoint lists recovery points with an integer timestamp. Each point holds
 * snap_id, an integer backup_id, backup_type and an is_guard flag, and its own timestamp is a
 * string, unlike the root's.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UebReplicaRecoveryPoint
    {
        public string snap_id { get; set; }
        public int backup_id { get; set; }
        public string backup_type { get; set; }
        public bool is_guard { get; set; }
        public string timestamp { get; set; }
    }

    public class UebRootReplicaRecoveryPoint
    {
        public List<UebReplicaRecoveryPoint> recovery_points { get; set; }
        public int timestamp { get; set; }
    }
}
