/*
 * EpicContext turns two string dictionaries into typed properties. ParseContext reads the window
 * handle, SAML audience and capability flags, and ParseRequestedInfo reads the user id, context
 * code, hub details, domain and mode flags. A missing key, or a value that fails to parse, leaves
 * that property as it was. The raw Context string is then classified by exact-match predicates.
 * LogonContextWrapper exposes the base Receiver to COM under the same ProgId string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DrareDor
{
    public class EpicContext
    {
        public const string ProgId = "COM.MIBEREN.EPIC";

        public EpicContext()
        {
            // Each instance gets its own cancellation source, separate from the one in AppState.
            CancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Returns this so it can be chained onto construction; a null dictionary throws at the
        /// first TryGetValue.
        /// </summary>
        public EpicContext ParseContext(Dictionary<string, string> contextInfo)
        {
            ContextInfo = contextInfo;
            if (contextInfo.TryGetValue("SAMLAudience", out var SAMLAudienceValue))
                SAMLAudience = SAMLAudienceValue;

            // Parsed as a 32-bit int, so "1234" becomes IntPtr 1234, while a non-numeric or
            // out-of-range value leaves the handle unchanged (IntPtr.Zero if never set).
            if (contextInfo.TryGetValue("ParentWindowHandle", out var parentWindowHandleValue) &&
                int.TryParse(parentWindowHandleValue, out var intValue))
                ParentWindowHandle = new IntPtr(intValue);

            // bool.TryParse accepts "true" or "False" in any case, but "1" or "yes" fail and leave
            // the flag unchanged.
            if (contextInfo.TryGetValue("SupportsAsynchronous", out var supportsAsynchronousValue) &&
                bool.TryParse(supportsAsynchronousValue, out var supportsAsynchronousBoolValue))
                SupportsAsynchronous = supportsAsynchronousBoolValue;

            if (contextInfo.TryGetValue("SupportsSynchronous", out var supportsSynchronousValue) &&
                bool.TryParse(supportsSynchronousValue, out var supportsSynchronousBoolValue))
                SupportsSynchronous = supportsSynchronousBoolValue;

            if (contextInfo.TryGetValue("SupportsLaunchNextDevice", out var supportsLaunchNextDeviceValue) &&
                bool.TryParse(supportsLaunchNextDeviceValue, out var supportsLaunchNextDeviceBoolValue))
                SupportsLaunchNextDevice = supportsLaunchNextDeviceBoolValue;

            return this;
        }

        public void ParseRequestedInfo(Dictionary<string, string> requestedInfo)
        {
            RequestedInfo = requestedInfo;
            if (requestedInfo.TryGetValue("UserID", out var userIDValue))
                UserId = userIDValue;

            // Also set by ParseContext, so whichever of the two methods runs later wins when both
            // dictionaries carry the key.
            if (requestedInfo.TryGetValue("SAMLAudience", out var SAMLAudienceValue))
                SAMLAudience = SAMLAudienceValue;

            // Kept as the raw string; the predicate methods below compare it by exact value.
            if (requestedInfo.TryGetValue("Context", out var contextValue))
                Context = contextValue;

            if (requestedInfo.TryGetValue("HubTopic", out var hubTopicValue))
                HubTopic = hubTopicValue;

            if (requestedInfo.TryGetValue("HubUrl", out var hubUrlValue))
                HubUrl = hubUrlValue;

            if (requestedInfo.TryGetValue("DomainName", out var domainValue))
                Domain = domainValue;

            if (requestedInfo.TryGetValue("SlingshotMode", out var slingshotModeValue) &&
                bool.TryParse(slingshotModeValue, out var slingshotModeBoolValue))
            {
                SlingshotMode = slingshotModeBoolValue;
            }

            if (requestedInfo.TryGetValue("UserIDEditable", out string userIDEditableModeValue) &&
                bool.TryParse(userIDEditableModeValue, out bool userIDEditableModeValueBoolValue))
            {
                UserIDEditable = userIDEditableModeValueBoolValue;
            }
        }

        public Dictionary<string, string> ContextInfo { get; set; }

        public Dictionary<string, string> RequestedInfo { get; set; }

        public Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationHostNET AuthenticationHost { get; set; }

        public Epic.Core.Authentication.AuthenticationCommon.AuthenticationObject AuthenticationObject { get; set; }

        public Epic.Core.Authentication.AuthenticationCommon.AuthenticationAction AuthenticationAction { get; set; }

        public bool SupportsAsynchronous { get; set; }

        public bool SupportsSynchronous { get; set; }

        public bool SupportsLaunchNextDevice { get; set; }

        public string UserId { get; set; }

        public bool UserIDEditable { get; set; }

        public string SAMLAudience { get; set; }

        public string Context { get; set; }

        public IntPtr ParentWindowHandle { get; set; }

        public CancellationTokenSource CancellationTokenSource { get; set; }

        public string HubTopic { get; set; }

        public string HubUrl { get; set; }

        public string Domain { get; set; }

        public bool SlingshotMode { get; set; }

        /// <summary>
        /// Ordinal string equality, so "00" or " 0" do not count, and a null Context makes this and
        /// the other predicates return false.
        /// </summary>
        public bool LogonContext()
        {
            return Context == "0" || Context == "31";
        }

        public bool ReauthenticationSecondFactorContext()
        {
            return Context == "41" || Context == "42";
        }

        public bool PharmacyFlowContext()
        {
            // For example "481" matches, while "484" and "4810" do not.
            return Context == "48" || Context == "481" || Context == "482" || Context == "483";
        }

        public bool NarratorFlowContext()
        {
            return Context == "61" || Context == "62";
        }
    }

    /// <summary>
    /// The ProgId literal repeats EpicContext.ProgId, so the two must be changed together; the Guid
    /// is the class id COM registers for this type.
    /// </summary>
    [ComVisible(true)]
    [ProgId("COM.MIBEREN.EPIC")]
    [Guid("2C88ED9A-8078-4025-87F0-9BB9045970B4")]
    public class LogonContextWrapper : Receiver
    {
    }
}
