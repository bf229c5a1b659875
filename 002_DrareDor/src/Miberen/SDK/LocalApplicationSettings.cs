/*
 * Local settings bundle grouping company, biometric, application, policy and system configuration
 * with a message, code, active flag, timestamp and version number.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Miberen.SDK
{
    public class LocalApplicationSettings
    {
        public CompanyConfiguration companyConfiguration { get; set; }

        public BiometricConfiguration biometricConfiguration { get; set; }

        public ApplicationConfiguration applicationConfiguration { get; set; }

        public ApplicationPolicy applicationPolicy { get; set; }

        public AuthSystemConfig authSystemConfig { get; set; }

        public string message { get; set; }

        public int code { get; set; }

        public bool isActive { get; set; }

        /// <summary>
        /// A DateTime, so it defaults to DateTime.MinValue when not set.
        /// </summary>
        public System.DateTime dateTime { get; set; }
        public int version { get; set; }
    }
}
