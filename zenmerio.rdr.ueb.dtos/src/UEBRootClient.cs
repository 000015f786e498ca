/*
 * Wraps a list of UEBClient entries under a single property named data.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBRootClient
    {
        public List<UEBClient> data
        {
            get;
            set;
        }
    }
}
