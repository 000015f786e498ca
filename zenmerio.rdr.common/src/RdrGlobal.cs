/*
 * Holds constant host, user and password strings for Ueb debug access and an SMTP debug password.
 */
namespace zenmerio.rdr.common
{
    public static class RdrGlobal
    {
        public const string UebDebugIp = "localhost";
        public const string UebDebugUser = "root";
        public const string UebDebugPass = "<ueb-debug-password>";
        public const string SmtpDebugPass = "<smtp-debug-password>";
    }
}
