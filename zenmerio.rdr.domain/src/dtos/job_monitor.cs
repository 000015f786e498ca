/*
 * Wraps one step tree of a job run together with the server type. JobMonitorDataDto has the same
 * shape as JobDetailDto, except that StepAction is a plain string instead of a JobStepAction.
 */
using System;
using System.Collections.Generic;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;

namespace zenmerio.rdr.domain.dtos
{
    public class JobMonitorDto
    {
        public ServerType server_type { get; set; }

        public JobMonitorDataDto data { get; set; }
    }

    public class JobMonitorDataDto
    {
        public string StepAction { get; set; }
        public string Name { get; set; }
        public JobResult Result { get; set; }
        public Int32 Progress { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public String Description { get; set; }
        public List<JobMonitorDataDto> SubSteps { get; set; }
    }
}
