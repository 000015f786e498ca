/*
 * Holds success, warning and failed counts. Total is computed on every read as their sum, so 3, 1
 * and 2 give 6.
 */
namespace zenmerio.rdr.domain.dtos
{
    public class SummaryDTO
    {
        public int Success { get; set; }
        public int Warning { get; set; }
        public int Failed { get; set; }
        public int Total { get { return Success + Warning + Failed; } }
    }
}
