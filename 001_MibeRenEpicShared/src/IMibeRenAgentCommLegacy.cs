/*
 * Declares a second COM-visible interface under the same GUID as IMibeRenAgentComm, whose slots
 * stop at CancelNarratorFlow, so callers using it cannot reach NotifyLoginResult,
 * WaitForStatusChange, GetMibeRenConfig or the V1 and V2 lock setters. Because COM resolves
 * members by slot, each member's position and signature here must stay in step with the interface
 * a caller talks to.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// Slot order matches the first members of IMibeRenAgentComm up to CancelNarratorFlow. Only
    /// the AuthenticateEpic and GetWorkStationLockStateV1 signatures differ.
    /// </summary>
    [ComVisible(true)]
    [Guid("CB0A9A25-FDE7-4303-A938-A90020DEAE42")]
    public interface IMibeRenAgentCommLegacy
    {
        bool Authenticate(
            [MarshalAs(UnmanagedType.LPWStr)] string userName,
            [MarshalAs(UnmanagedType.LPWStr)] string samlAudience,
            [MarshalAs(UnmanagedType.LPWStr)] string domain,
            bool reAuth,
            out StringBuilder samlAssertion);


        /// <summary>
        /// Takes only samlAudience; the IMibeRenAgentComm version also passes machineName and
        /// ipAddress before the out parameters.
        /// </summary>
        bool AuthenticateEpic(
            [MarshalAs(UnmanagedType.LPWStr)] string samlAudience,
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
        /// Same parameter list as in IMibeRenAgentComm, including the ref userInfoSize.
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

        /// <summary>
        /// Returns the lock state as an int, with user name, domain and timestamp as text.
        /// </summary>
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
        /// Has no reAuthUponTimeout out parameter, unlike IMibeRenAgentComm.
        /// </summary>
        int GetWorkStationLockStateV1(
            out StringBuilder userName,
            out StringBuilder domain,
            out StringBuilder timestamp,
            out StringBuilder dnsDomain,
            out int sessionEndAction,
            out bool diagnosticsEnabled);

           bool StartRfidMonitoring();


        /// <summary>
        /// Last slot here; the members after it in IMibeRenAgentComm have no counterpart.
        /// </summary>
        bool CancelNarratorFlow();

    }
}
