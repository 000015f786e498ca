/*
 * Wraps one UebCredential under data with an integer timestamp.
 */
namespace zenmerio.rdr.ueb.dtos
{
    public class UebRootCredential
    {
        public UebCredential data { get; set; }
        public int timestamp { get; set; }
    }
}
