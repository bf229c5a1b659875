/*
 * Builds the BiometricRequest for a biometric process. It combines the caller's user, correlation
 * and session values with machine data from Environment and the keys and versions held by
 * Config.INSTANCE.
 */
using DrareDor;
using System;

namespace Miberen.SDK
{
    internal static class Helper
    {
        /// <summary>
        /// Config.InstanceFrom must have run first, since the application key, secret key and host
        /// name are copied from the shared instance and would otherwise be null.
        /// </summary>
        internal static BiometricRequest MakeBiometricRequest(string userName, string UniqueUserId, string correlationId, AuthenticationId authenticationId, ProcessType processType, string Source, string sessionId)
        {
            
            Config config = Config.INSTANCE;
            // Browser fields are set to empty strings and applicationType to "Windows"; ad_domain
            // and local_domain both take Environment.UserDomainName, and Source becomes
            // signon_application.
            BiometricRequest request = new BiometricRequest()
            {
                user_name = userName,
                unique_id = UniqueUserId,
                process_type = processType,
                authentication_id = authenticationId,
                correlation_id = correlationId,
                applicationType = "Windows",
                device_data = new AuthRequestDeviceData()
                {
                    browser_name = string.Empty,
                    browser_version = string.Empty,
                    os = config.OSName,
                    os_version = config.OSVersion,
                    device_name = Environment.MachineName,
                    app_version = config.AppVersion,
                    ad_domain = Environment.UserDomainName,
                    local_domain = Environment.UserDomainName,
                    ip = config.PublicIP,
                    loggedon_user = Environment.UserName,
                    signon_application = Source
                },

                application_parameters = new ApplicationParameters()
                {
                    application_key = config.ApplicationKey,
                    secret_key = config.SecretKey,
                    host_name = config.CompanyHostName,
                    biometric_session_id = sessionId
                },
            };
            return request;
        }
    }
}
