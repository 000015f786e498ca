/*
 * Stores one application test attached to a VM: its name, command, timeout value, priority, the id
 * of the app test it is based on, and its parameter rows. vm_id links it to the owning vm row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace zenmerio.rdr.domain.models
{

    // Task (AppTest) block linked to VM
    public class vm_test
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        public int id { get; set; }
        public string name { get; set; }
        public string command { get; set; }
        public int timeout_m { get; set; }
        public int priority { get; set; }
        public Guid app_test_id { get; set; }
        public virtual ICollection<vm_test_param> vm_test_params { get; set; }
        public int vm_id { get; set; }
        [ForeignKey("vm_id")]
        public virtual vm vm { get; set; }
    }
}
