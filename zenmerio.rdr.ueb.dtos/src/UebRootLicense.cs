/*
 * Holds license details as strings, with mkt_name typed as object and an integer timestamp; having
 * no access modifier, the class is internal to its assembly.
 */
namespace zenmerio.rdr.ueb.dtos
{
    class UebRootLicense
    {
        public string name { get; set; }
        public string install_date { get; set; }
        public string expiration_date { get; set; }
        public string feature_string { get; set; }
        public string feature_string_description { get; set; }
        public string key { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword class serve as this property's name.
        /// </summary>
        public string @class { get; set; }
        public string asset_tag { get; set; }
        public object mkt_name { get; set; }
        public int timestamp { get; set; }
    }
}
