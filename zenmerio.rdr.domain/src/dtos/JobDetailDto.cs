/*
 * Describes one step of a job run as a tree: each node has its action, name, result, progress,
 * start time, optional end time and description, with child steps nested in SubSteps.
 */
using System;
using System.Collections.Generic;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;

namespace zenmerio.rdr.domain.dtos
{
    public class JobDetailDto
    {
        public JobStepAction StepAction { get; set; }
        public string Name { get; set; }
        public JobResult Result { get; set; }
        public Int32 Progress { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public String Description { get; set; }
        public List<JobDetailDto> SubSteps { get; set; }
    }
}
