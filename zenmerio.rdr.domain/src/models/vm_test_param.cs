/*
 * Stores one name/value parameter of a VM's application test. vm_test_id points to the vm_test row
 * it belongs to, and that row lists its parameters in vm_test_params.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace zenmerio.rdr.domain.models
{
    // Task (AppTest) parameters block linked to VM-Test
    public class vm_test_param
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        public int id { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public int vm_test_id { get; set; }
        [ForeignKey("vm_test_id")]
        public virtual vm_test vm_test { get; set; }   
    }
}
