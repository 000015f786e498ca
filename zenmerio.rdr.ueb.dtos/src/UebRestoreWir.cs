/*
 * Carries a single PowerOn flag and nothing else.
 */
namespace zenmerio.rdr.ueb.dtos
{
    public class UebRestoreWir
    {
        public bool PowerOn { get; set; }

    }
}
