/*
 * Per-VM form of the job compliance record: it names the owning job and carries the VM's actual
 * RPO/RTO text, statuses and profile targets.
 */
using System;
using Newtonsoft.Json;
using zenmerio.rdr.domain.models;

namespace zenmerio.rdr.domain.dtos
{
    public class JobVmComplianceDto
    {
        public int job_id { get; set; }
        public string job_name { get; set; }
        public int id { get; set; }
        public string name { get; set; }
        public string rpo_actual { get; set; }
        public string rto_actual { get; set; }
        public JobResult rpo_status { get; set; }
        public JobResult rto_status { get; set; }
        public JobResult compliance_status { get; set; }
        public string profile_rto { get; set; }
        public string profile_rpo { get; set; }
        public string profile_name { get; set; }

        /// <summary>
        /// Newtonsoft skips both TimeSpan values when serialising. They are nullable, so a VM with
        /// no actual time holds null rather than a zero span.
        /// </summary>
        [JsonIgnore]
        public TimeSpan? rpo_actual_timespan { get; set; }
        [JsonIgnore]
        public TimeSpan? rto_actual_timespan { get; set; }
    }
}
