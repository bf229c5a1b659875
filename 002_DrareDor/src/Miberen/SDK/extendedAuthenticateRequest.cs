/*
 * Full authentication request built on AuthenticateRequest, adding company, host, application,
 * push, event and device details. Constructing one also builds an authRequestDeviceData, which
 * fills its OS version from Config.INSTANCE and its device name from the local machine, so a
 * request starts with device details already set.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Miberen.SDK
{
    public class extendedAuthenticateRequest : AuthenticateRequest
    {
        public extendedAuthenticateRequest()
        {
            // Runs after the DeviceData initializer, so a new request starts with ApplicationType
            // "0" and a filled device block.
            ApplicationType = "0";
        }

        /// <summary>
        /// Newtonsoft writes this under the JSON name device_data.
        /// </summary>
        [JsonProperty("device_data")] public authRequestDeviceData DeviceData { get; set; } = new authRequestDeviceData();
        public long CompanyId { get; set; }
        public string HostName { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationType { get; set; }
        /// <summary>
        /// This rename applies only under System.Text.Json.
        /// </summary>
        [JsonPropertyName("pushType")] public int PushType { get; set; }
        public string Ip { get; set; }
        public string DateTime { get; set; }
        public string authentication_hash { get; set; }
        public string UniqueId { get; set; }
        public int EventStatus { get; set; }
        public int EventType { get; set; }
        public string RequestId { get; set; }
        public string EventDescription { get; set; }
        public bool IsEnrollment { get; set; }
        public string DeviceId { get; set; }
        public string Totp { get; set; }
        public string UserId { get; set; }
    }

    public class authRequestDeviceData
    {
        public authRequestDeviceData()
        {
            // Browser fields are empty strings rather than null; app_version, the domain, IP and
            // network fields stay null until set.
            browser_name = string.Empty;
            browser_version = string.Empty;
            os = "Windows 10";
            os_version = Config.INSTANCE.OSVersion;
            device_name = System.Environment.MachineName;

            signon_application = "WinLogin";
        }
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
    }
}
