/*
 * Wraps a list of UEBResult code and message pairs under Result.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBRootResult
    {
        public List<UEBResult> Result { get; set; }
    }
}
