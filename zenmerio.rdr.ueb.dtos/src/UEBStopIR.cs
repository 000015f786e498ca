/*
 * Holds a Type string plus DeleteFromHypervisor and force, both typed as integers, not booleans.
 */
using System;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBStopIR
    {
        public string Type { get; set; }
        public int DeleteFromHypervisor { get; set; }
        public int force { get; set; }
    }
}
