/*
 * Carries one job's compliance result: actual RPO and RTO as text, a JobResult for each plus an
 * overall status, and the profile's name and targets.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using zenmerio.rdr.domain.models;

namespace zenmerio.rdr.domain.dtos
{
    public class JobComplianceDto
    {
        public int id { get; set; }
        public string name { get; set; }
        public string rpo_actual { get; set; }
        public JobResult rpo_status { get; set; }
        public string rto_actual { get; set; }
        public JobResult rto_status { get; set; }
        public JobResult compliance_status { get; set; }

        public string profile_rto { get; set; }
        public string profile_rpo { get; set; }
        public string profile_name { get; set; }

        /// <summary>
        /// Newtonsoft leaves this per-VM list out of serialised JSON, so JSON readers see only the
        /// job-level figures.
        /// </summary>
        [JsonIgnore]
        public List<JobVmComplianceDto> virtual_machines { get; set; }
    }
}
