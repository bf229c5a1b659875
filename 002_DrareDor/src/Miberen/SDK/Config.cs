/*
 * Holds one process-wide settings object. The constructor fills fixed OS, app version and IP
 * values, and InstanceFrom stores the API URL and keys on that same object.
 * Helper.MakeBiometricRequest reads it, so InstanceFrom must run first or the keys are null.
 */
namespace Miberen.SDK
{
    public class Config
    {
        private static Config _instance;
        public static Config INSTANCE
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Config();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Each call overwrites the four values on the shared instance, so a later call replaces
        /// earlier settings for every reader.
        /// </summary>
        public static Config InstanceFrom(string apiUrl, string applicationKey, string secretKey, string companyHostname)
        {
            var config = INSTANCE;
            config.ApiUrl = apiUrl;
            config.ApplicationKey = applicationKey;
            config.SecretKey = secretKey;
            config.CompanyHostName = companyHostname;
            return INSTANCE;
        }

        public string OSName { get; set; }
        public string OSVersion { get; set; }
        public string AppVersion { get; set; }
        public string PublicIP { get; set; }
        public string ApplicationKey { get; private set; }
        public string SecretKey { get; private set; }
        public string CompanyHostName { get; private set; }
        public string ApiUrl { get; private set; }

        /// <summary>
        /// Private, so INSTANCE is the only way to get an object; OSVersion comes from
        /// GetOSVersion, giving "10".
        /// </summary>
        private Config()
        {
            OSName = "Windows 10";
            OSVersion = GetOSVersion;
            AppVersion = "2.2.2";
            PublicIP = "127.0.0.1";
        }

        public static string GetOSVersion => "10";
    }
}
