/*
 * Holds a server's name, IP, username, password and type. NotMapped keeps this class out of the
 * Entity Framework model.
 */
using System.ComponentModel.DataAnnotations.Schema;
using zenmerio.rdr.common;

namespace zenmerio.rdr.domain.dtos
{
    [NotMapped]
    public class ServerDto
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public ServerType ServerType { get; set; }
    }
}
