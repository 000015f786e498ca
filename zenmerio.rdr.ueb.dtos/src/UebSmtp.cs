/*
 * UEBSmtp holds mail settings as strings plus an Authinfo flag typed System.Boolean, the same type
 * as bool; UEBRootSmtp wraps one under data.
 */
using System;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBSmtp
    {
        public Boolean Authinfo { get; set; }
        public string User { get; set; }
        public string Smtp { get; set; }
        public string Bp { get; set; }
        public string Failure { get; set; }
        public string Schedule { get; set; }
        public string Password { get; set; }
    }

    public class UEBRootSmtp
    {
        public UEBSmtp data { get; set; }
    }
}
