/*
 * A restore request: UEBRestore carries a backup id, flags, an address and a Target, which may be
 * the base Target or one of two subclasses with extra placement fields.
 */
namespace zenmerio.rdr.ueb.dtos
{
    public class Target
    {
        public string Name { get; set; }
        public string Host { get; set; }
    }

    public class TargetHv : Target
    {
        public string Directory { get; set; }
        public string Switch { get; set; }
    }

    public class TargetVim : Target
    {
        public string Datastore { get; set; }
        public string Group { get; set; }
    }

    public class UEBRestore
    {
        /// <summary>
        /// Declared as the base Target, so a TargetHv or TargetVim can be assigned; reading
        /// Directory, Switch, Datastore or Group through it needs a cast.
        /// </summary>
        public Target Target { get; set; }
        public string Backup_id { get; set; }
        public bool Audit { get; set; }
        public bool Poweron { get; set; }
        public string Address { get; set; }
        public bool image_level { get; set; }
        public string hypervisor_type { get; set; }
    }
}
