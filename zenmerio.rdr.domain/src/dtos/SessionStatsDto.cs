/*
 * Counts failed, warning and successful sessions. JobsStatsDto adds a job id and name so the same
 * counts can be reported for each job.
 */
using System.Linq.Expressions;

namespace zenmerio.rdr.domain.dtos
{
    public class SessionStatsDto
    {
        public int Failed { get; set; }
        public int Warning { get; set; }
        public int Successful { get; set; }
    }

    public class JobsStatsDto : SessionStatsDto
    {
        public int JobId { get; set; }

        public string Name { get; set; }
    }
}
