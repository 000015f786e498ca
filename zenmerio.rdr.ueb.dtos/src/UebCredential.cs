/*
 * Holds one credential: integer id, username, password, display name and an is_default flag.
 */
namespace zenmerio.rdr.ueb.dtos
{
    public class UebCredential
    {
        public int credential_id { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string display_name { get; set; }
        public bool is_default { get; set; }
    }
}
