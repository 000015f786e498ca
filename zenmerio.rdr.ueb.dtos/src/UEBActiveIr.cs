/*
 * Nested property holders for a list of systems. UebRootActiveIr wraps a list of UebActiveIrSystem
 * entries plus an integer timestamp. Each system names itself by id and name and groups its
 * entries under vm_ir, hv_ir and wir. No class has logic or defaults, so any list left unset stays
 * null.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UebRootActiveIr
    {
        public List<UebActiveIrSystem> data { get; set; }
        public int timestamp { get; set; }
    }


    public class UebActiveIrSystem
    {
        public int system_id { get; set; }
        public string system_name { get; set; }
        public List<UebActiveVmIr> vm_ir { get; set; }
        /// <summary>
        /// hv_ir reuses the UebActiveVmIr shape, so vm_ir and hv_ir entries carry exactly the same
        /// fields.
        /// </summary>
        public List<UebActiveVmIr> hv_ir { get; set; }
        public List<UebActiveWir> wir { get; set; }
    }

    public class UebActiveVmIr
    {
        public string virtual_id { get; set; }
        public int id { get; set; }
        public string type { get; set; }
        public string vm_name { get; set; }
        public string server_name { get; set; }
        public string status { get; set; }
        public string mode { get; set; }
        public string created { get; set; }
        public string duration { get; set; }
        public string comment { get; set; }
        public string moref { get; set; }
    }

    /// <summary>
    /// Unlike UebActiveVmIr, this adds hypervisor_type, valid, ip_address, vm_guid and grandclient,
    /// and has no status, created, duration, comment or moref.
    /// </summary>
    public class UebActiveWir
    {
        public string virtual_id { get; set; }
        public int id { get; set; }
        public string type { get; set; }
        public string hypervisor_type { get; set; }
        public string vm_name { get; set; }
        public string server_name { get; set; }
        public string mode { get; set; }
        public bool valid { get; set; }
        public string ip_address { get; set; }
        public string vm_guid { get; set; }
        public bool grandclient { get; set; }
    }
}
