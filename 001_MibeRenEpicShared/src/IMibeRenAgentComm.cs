/*
 * Declares a COM-visible interface for authenticating users by password, one-time code, RFID or
 * SAML assertion, for reading and setting the workstation lock state, and for waiting on lock,
 * unlock or status changes. Most calls return a bool and pass text back through out StringBuilder
 * parameters. COM binds callers to members by slot order, so members must keep their order and
 * signatures, with new ones added at the end.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MibeRen.Epic.Shared
{
    [ComVisible(true)]
    [Guid("CB0A9A25-FDE7-4303-A938-A90020DEAE42")]
    public interface IMibeRenAgentComm
    {
        /// <summary>
        /// Returns the SAML assertion for samlAudience through samlAssertion.
        /// </summary>
        bool Authenticate(
            [MarshalAs(UnmanagedType.LPWStr)] string userName,
            [MarshalAs(UnmanagedType.LPWStr)] string samlAudience,
            [MarshalAs(UnmanagedType.LPWStr)] string domain,
            bool reAuth,
            out StringBuilder samlAssertion);


        bool AuthenticateEpic(
            [MarshalAs(UnmanagedType.LPWStr)] string samlAudience,
            [MarshalAs(UnmanagedType.LPWStr)] string machineName,
            [MarshalAs(UnmanagedType.LPWStr)] string ipAddress,
            out StringBuilder loggedOnUser,
            out StringBuilder samlAssertion);

        bool AuthenticateRFID(
            [MarshalAs(UnmanagedType.LPWStr)] out string userName);

        bool AuthenticatePassword(
            [MarshalAs(UnmanagedType.LPWStr)] string userName,
            [MarshalAs(UnmanagedType.LPWStr)] string password);

        bool AuthenticateSecondFactor(
            [MarshalAs(UnmanagedType.LPWStr)] string userName,
            [MarshalAs(UnmanagedType.LPWStr)] string otp,
            [MarshalAs(UnmanagedType.LPWStr)] string samlAudience);


        /// <summary>
        /// credBuffer comes back with its size in credSize; userInfoSize is ref, so the caller
        /// supplies a value and may read a changed one back.
        /// </summary>
        bool AuthenticateUser(
            [MarshalAs(UnmanagedType.LPWStr)] string userName,
            int usageScenario,
            [MarshalAs(UnmanagedType.LPWStr)] string displayUserName,
            [MarshalAs(UnmanagedType.LPWStr)] string mode,
            bool allowClose,
            bool serviceStopped,
            IntPtr owner,
            out int credSize,
            out byte[] credBuffer,
            ref int userInfoSize,
            out StringBuilder userInfo);


        bool AbortAuth();
        bool GetUserAuthFactors(out StringBuilder authFactorJson);

        int GetWorkStationLockState(
           out StringBuilder userName,
           out StringBuilder domain,
           out StringBuilder timestamp);

        void SetWorkStationLockState(int state);
        bool WaitForLock();
        bool WaitForUnlock();
        bool IsReaderConnected();
        bool EnableTapToLogoff(bool enable);

        bool GetTappedRfid(out StringBuilder rfidData);

        bool GetNarratorRfid(
        out StringBuilder rfidData);

        /// <summary>
        /// Adds the DNS domain, session end action, diagnostics flag and reAuthUponTimeout to what
        /// GetWorkStationLockState returns, matching fields of WorkStationInfoNative.
        /// </summary>
        int GetWorkStationLockStateV1(
            out StringBuilder userName,
            out StringBuilder domain,
            out StringBuilder timestamp,
            out StringBuilder dnsDomain,
            out int sessionEndAction,
            out bool diagnosticsEnabled,
            out int reAuthUponTimeout);

        bool StartRfidMonitoring();

        bool CancelNarratorFlow();

        /// <summary>
        /// The returned struct also carries an Epoch field.
        /// </summary>
        bool WaitForStatusChange(int epoch,  out WorkStationInfoNative workstationInfo);

        /// <summary>
        /// These strings carry no LPWStr attribute, so they take the default COM string marshaling,
        /// BSTR.
        /// </summary>
        bool NotifyLoginResult(bool status, int statusCode, string machineName, string ipAddress);

        bool GetMibeRenConfig(
             out StringBuilder applicationId,
             out StringBuilder applicationKey,
             out StringBuilder serverUrl);
        void SetWorkStationLockStateV1(int state, int lockWorkstation);
        /// <summary>
        /// V1 and V2 add integer flags to SetWorkStationLockState; the three stay separate members
        /// so each keeps its slot.
        /// </summary>
        void SetWorkStationLockStateV2(int state, int lockWorkstation, int slingshotMode);
    }
}
