/*
 * Base authentication request with user name, authentication and correlation ids, a SAML audience
 * and a small device description; extendedAuthenticateRequest builds on it.
 */
using System.Text.Json.Serialization;

namespace Miberen.SDK
{
    public class AuthenticateRequest
    {
        public string user_name { get; set; }
        public string authentication_id { get; set; }
        public string correlation_id { get; set; }
        public string SamlAudience { get; set; }
        public DeviceData device_data { get; set; }
    }

    /// <summary>
    /// Lighter device description than AuthRequestDeviceData, with no constructor defaults.
    /// </summary>
    public class DeviceData
    {
        public string browser_name { get; set; }
        public string os { get; set; }
        private string os_version { get; set; }
        private string browser_version { get; set; }
        public string device_name { get; set; }
        public string ip { get; set; }
      
    }
}
