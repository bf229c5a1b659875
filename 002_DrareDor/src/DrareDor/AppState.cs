/*
 * Holds process-wide static state: the user's identity, loaded configuration, a trace id, the SAML
 * assertion, a cancellation source, the workflow handler and the authentication host. Initialize
 * fills the identity fields, loads the config, draws a new trace id and clears the assertion, so
 * it should run before those values are read. SetHost and GetHost share a lock around the host
 * field, while every other property is read and written without synchronization.
 */
using MibeRen.Epic.Shared;
using DrareDor.Classes;
using Epic.Core.Authentication.AuthenticationInterfaces;
using System;
using System.Threading;

namespace DrareDor
{
    internal static class AppState
    {
        /// <summary>
        /// Guards only _authenticationHostNET; no other member here takes this lock.
        /// </summary>
        private static readonly object _lockObject = new object();

        private static IAuthenticationHostNET _authenticationHostNET = null;

        public static CancellationTokenSource CancellationTokenSource { get; internal set; } = null;

        public static string UserName { get; internal set; }

        public static string Domain { get; internal set; }

        public static string ClientMachineName { get; internal set; }

        public static string DnsDomainName { get; internal set; }

        public static ConfigModel ConfigModel { get; internal set; }

        public static string TraceId { get; internal set; }

        public static WorkFlowHandlers WorkFlowHandler { get; internal set; } = null;

        public static string SAMLAssertion { get; set; }

        public static bool LegacyVersion { get; internal set; } = false;

        public static bool FingerPrintOpInProgress { get; set; } = false;

       /// <summary>
       /// Starts as an empty string rather than null.
       /// </summary>
       public static string InvalidEpicUserId { get; set; } = string.Empty;  

        public static IAuthenticationHostNET GetHost()
        {
            lock (_lockObject)
            {
                return _authenticationHostNET;
            }
        }

        public static void Initialize(string userName, string domain, string clientMachineName, string dnsDomain)
        {
            UserName = userName;
            Domain = domain;
            ClientMachineName = clientMachineName;
            DnsDomainName = dnsDomain;
            ConfigModel = ConfigHelper.LoadConfig();
            // Each call draws a new GUID, so every Initialize starts a new trace id.
            TraceId = Guid.NewGuid().ToString();
            // Clears any assertion left from earlier use instead of leaving it null or stale.
            SAMLAssertion = string.Empty;
        }

        public static void SetHost(IAuthenticationHostNET authenticationHost)
        {
            lock (_lockObject)
            {
                _authenticationHostNET = authenticationHost;
            }
        }

        public static void CreateToken()
        {
            // Disposes the previous source before replacing it; on the first call the property is
            // null and the null-conditional skips disposal. Code still holding the old source must
            // not use it after this.
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = new CancellationTokenSource();
        }

        public static void SetWorkFlowHandler(WorkFlowHandlers workFlowHandler) => WorkFlowHandler = workFlowHandler;
    }
}
