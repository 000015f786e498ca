/*
 * Holds a job's process id as text, along with its job id, operation, status and name.
 */
namespace zenmerio.rdr.domain.dtos
{
    public class JobProcessDto
    {
        public string Pid { get; set; }
        public int JobId { get; set; }
        public string Operation { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
    }
}
