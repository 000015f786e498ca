/*
 * Describes a scheduled job: its id and name, whether it is enabled, and next-run and summary
 * values as ready-made text.
 */
namespace zenmerio.rdr.domain.dtos
{
    public class JobScheduledDto
    {
        public int JobId { get; set; }
        public string JobName { get; set; }
        public bool Enabled { get; set; }
        public string NextRunTime { get; set; }
        public string Summary { get; set; }
    }
}
