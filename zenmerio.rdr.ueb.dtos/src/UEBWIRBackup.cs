/*
 * Describes one backup with an integer Id; Date, Time and Size are kept as unparsed strings.
 */
using System;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBWIRBackup
    {
        public string Type { get; set; }
        public string Client_name { get; set; }
        public int Id { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string Size { get; set; }
    }
}
