/*
 * Device description used by BiometricRequest; it carries the fields of authRequestDeviceData plus
 * src_user_id, plugin_version and oftr, but has no constructor, so every member starts null or
 * false.
 */
namespace Miberen.SDK
{
    public class AuthRequestDeviceData
    {
        public string browser_name { get; set; }
        public string browser_version { get; set; }
        public string os { get; set; }
        public string os_version { get; set; }
        public string device_name { get; set; }
        public string app_version { get; set; }
        public string local_domain { get; set; }
        public string ad_domain { get; set; }
        public string ip { get; set; }
        public string loggedon_user { get; set; }
        public string local_network_name { get; set; }
        public string local_network_ip { get; set; }
        public string signon_application { get; set; }
        public string src_user_id { get; set; }
        public string plugin_version { get; set; }
        public bool oftr { get; set; }
    }
}
