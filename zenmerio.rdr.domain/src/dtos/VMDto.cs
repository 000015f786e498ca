/*
 * Carries a VM id with either Ref and IsFailover or LastRP and LastRT, and has one constructor for
 * each set. Fields a constructor does not set keep their defaults: null, or false for IsFailover.
 */
using System;

namespace zenmerio.rdr.domain.dtos
{
    public class VMDto
    {
        public int Id { get; set; }
        public string Ref { get; set; }

        public bool IsFailover { get; set; }

        public DateTime? LastRP { get; set; }

        public Int64? LastRT { get; set; }

        public VMDto() { }

        public VMDto(int id, string vmref, bool isFailover) 
        {
            this.Id = id;
            this.Ref = vmref;
            this.IsFailover = isFailover;
        }

        public VMDto(int id, DateTime? lastRP, Int64? lastRT)
        {
            this.Id = id;
            this.LastRP = lastRP;
            this.LastRT = lastRT;
        }
    }
}
