/*
 * Two plain property holders: one carries a username and password pair, the other an integer id,
 * four role flags, an auth_token string and an integer timestamp.
 */
namespace zenmerio.rdr.ueb.dtos
{
    public class UebLoginPost
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    public class UebLoginResult
    {
        public int id { get; set; }
        public bool superuser { get; set; }
        public bool administrator { get; set; }
        public bool ad_user { get; set; }
        public bool target { get; set; }
        public string auth_token { get; set; }
        public int timestamp { get; set; }
    }
}
