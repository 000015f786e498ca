/*
 * Pairs a VM id with its CRPRef text.
 */
namespace zenmerio.rdr.domain.dtos
{
    public class VMCrpDto
    {
        public int Id { get; set; }
        public string CRPRef { get; set; }
    }
}
