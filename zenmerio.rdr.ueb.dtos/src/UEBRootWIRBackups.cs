/*
 * Wraps a list of UEBWIRBackup entries under the property Last.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBRootWIRBackups
    {
        public List<UEBWIRBackup> Last { get; set; }
    }
}
