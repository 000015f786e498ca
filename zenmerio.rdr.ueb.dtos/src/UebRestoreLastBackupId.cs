/*
 * UebRootLastBackup lists UebLastBackup entries with an integer timestamp; start_time_string is
 * typed DateTime, so it holds a parsed value, not text.
 */
using System;
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UebLastBackup
    {
        public int backup_id { get; set; }
        public DateTime start_time_string { get; set; }
    }

    public class UebRootLastBackup
    {
        public List<UebLastBackup> data { get; set; }
        public int timestamp { get; set; }
    }
}
