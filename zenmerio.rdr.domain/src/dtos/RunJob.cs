/*
 * Requests one run of a job: a process id, the job id and entity, the operation to perform, and
 * whether to use the test or recovery network.
 */
using System;
using zenmerio.rdr.domain.models;

namespace zenmerio.rdr.domain.dtos
{
    public class RunJobDto
    {
        public int Pid { get; set; }
        public int Jobid { get; set; }
        public job Job { get; set; }
        public JobOperationType Action { get; set; }
        public Network Network { get; set; }

    }
    public enum Network
    {
        Test,
        Recovery
    };
}
