/*
 * UEBNetwork holds one network's addressing as strings, including two DNS entries; UEBResult pairs
 * a string Code with a Message. Neither checks or parses its values.
 */
namespace zenmerio.rdr.ueb.dtos
{
    public class UEBNetwork
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Netmask { get; set; }
        public string Gateway { get; set; }
        public string Mac { get; set; }
        public string Dns1 { get; set; }
        public string Dns2 { get; set; }
    }

    public class UEBResult
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
