/*
 * UEBVmwareCredential holds an address with a username and password; UEBRootVmwareCredential wraps
 * one such object under data with an integer timestamp.
 */
namespace zenmerio.rdr.ueb.dtos
{
    public class UEBVmwareCredential
    {
        public string address { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }

    public class UEBRootVmwareCredential
    {
        public UEBVmwareCredential data { get; set; }
        public int timestamp { get; set; }
    }
}
