/*
 * Stores one network interface of a VM: its name, address, mask, gateway and two DNS servers. It
 * is tied to its vm row through vm_id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace zenmerio.rdr.domain.models
{
    public class vm_ip
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int id { get; set; }

        public string name { get; set; }
        public string ip_addr { get; set; }
        public string mask { get; set; }
        public string gateway { get; set; }
        public string dns1 { get; set; }
        public string dns2 { get; set; }

        public int vm_id { get; set; }
        [ForeignKey("vm_id")]
        public virtual vm vm { get; set; }
    }
}
