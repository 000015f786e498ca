/*
 * Wraps a list of UEBNetwork entries under the property Networks.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBRootNetworks
    {
        public List<UEBNetwork> Networks { get; set; }
    }
}
