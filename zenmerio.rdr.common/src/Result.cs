/*
 * JSON shape parsed from RunPerl output: an Rdrperl object holding a success flag and a message.
 */
namespace zenmerio.rdr.common
{
    public class PerlResult
    {
        public rdrperl Rdrperl { get; set; }
    }

    public class rdrperl
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }
}
