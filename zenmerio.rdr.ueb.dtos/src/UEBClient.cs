/*
 * UEBClient holds a client's identity, address, login and system fields, all as strings. It
 * derives a ServerType from Asset_type alone, computed on each read and never stored.
 */
using System;
using System.Linq;
using zenmerio.rdr.common;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBClient
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Asset_type { get; set; }
        public string System_id { get; set; }
        public string System_name { get; set; }

        /// <summary>
        /// Read-only and recomputed on every access, so it follows later changes to Asset_type;
        /// null or empty gives ServerType.Unknown, and no other field is consulted.
        /// </summary>
        public ServerType ServerType
        {
            get
            {
                if (!string.IsNullOrEmpty(Asset_type))
                {
                    // Case-insensitive substring test, e.g. "VMware VM" -> VMware; any other
                    // non-empty type, e.g. "Linux", becomes WindowsAgent.
                    if (Asset_type.ToLower().Contains("vmware"))
                        return ServerType.VMware;
                    else
                        return ServerType.WindowsAgent;
                }
                else
                    return ServerType.Unknown;
            }
        }

    }
}
