/*
 * Pairs one integer cert_status with a list of integer backup_ids.
 */
using System.Collections.Generic;

namespace zenmerio.rdr.ueb.dtos
{
    public class UebCertifyBackup
    {
        public int cert_status { get; set; }
        public List<int> backup_ids { get; set; }
    }
}
