/*
 * Holds a snapshot record's reference, name, description and creation time as settable properties,
 * and is visible only inside its assembly because it has no access modifier.
 */
using System;
using System.Net.NetworkInformation;

namespace zenmerio.rdr.vmware
{
    class InternalUseVMSnapshot
    {
        public InternalUseVMSnapshot(string moref, string name, DateTime createDatetime, string description)
        {
            this.Moref = moref;
            this.Name = name;
            this.CreateDatetime = createDatetime;
            this.Description = description;
        }

        public string Moref { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreateDatetime { get; set; }
        /// <summary>
        /// The constructor does not set this, so it starts false until a caller sets it.
        /// </summary>
        public bool Flag { get; set; }

    }
}
