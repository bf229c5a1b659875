/*
 * Forwards each workstation operation to a COM agent object that is created on first use and then
 * reused by every method of the same instance. Each method fetches that object, makes one agent
 * call, and converts the returned out values and integer state codes into .NET strings, enums and
 * WorkStationInfo records. Authentication and login-result reporting also send the local machine
 * name and IP address alongside what the caller supplies.
 */
using System;
using MibeRen.Epic.Shared;

namespace DrareDor.SubSpace
{
    class CommHelperCurrent : CommHelper
    {
        /// <summary>
        /// Starts null so that no COM instance exists until a method first needs one.
        /// </summary>
        IMibeRenAgentComm? _comObject = null;

        /// <summary>
        /// Creates the agent object only when the field is still null; if creation throws, nothing
        /// is stored and the next call tries again.
        /// </summary>
        IMibeRenAgentComm GetCommObject() => _comObject ?? (_comObject = Ole32.CreateInstance());

        public override (string, string) Authenticate(string samlAudience)
        {
            var comObject = GetCommObject();

            // Sends the caller's SAML audience together with this machine's name and local IP
            // address; the agent fills the username and signed assertion out parameters.
            comObject.AuthenticateEpic(
                samlAudience,
                Environment.MachineName,
                UtilFunctions.GetLocalIPAddress(),
                out var username,
                out var signedAssertion
            );

            return (username.ToString(), signedAssertion.ToString());
        }

        public override bool IsWorkstationUnlocked()
        {
            var comObject = GetCommObject();
            // Only the returned state code is used; the username, domain and timestamp out values
            // are discarded.
            var state = (WorkStationLockStates)comObject.GetWorkStationLockState(
                out var username,
                out var domain,
                out var timestamp);

            // Either of two states counts as unlocked; any other code, including an unknown one,
            // gives false.
            return state == WorkStationLockStates.eWorkstationUnlocked || state == WorkStationLockStates.eCmdUnlocked;
        }

        public override (int, WorkStationInfo) GetWorkStationLockState()
        {
            var comObject = GetCommObject();
            // The integer returned by the agent is both the lock state and the first element of
            // the returned tuple.
            var result = comObject.GetWorkStationLockStateV1(
                out var username,
                out var domain,
                out var lockDateTime,
                out var dnsdomain,
                out var sessionEndAction,
                out var diagEnabled,
                out var isReauth);

            // Epoch is always 0 here, and the integer reauthentication flag becomes true only when
            // it equals 1.
            var state = new WorkStationInfo(
                (WorkStationLockStates)result,
                (SessionEndBehavior)sessionEndAction,
                username.ToString(),
                domain.ToString(),
                lockDateTime.ToString(),
                dnsdomain.ToString(),
                diagEnabled,
                0,
                2,
                isReauth == 1);

            return (result, state);
        }

        public override void SetWorkStationLockState(WorkStationLockStates state, int lockWorkstation = 0, int slingshotMode = 0)
        {
            var comObject = GetCommObject();

            // Passes the state as its integer value together with the lock and mode flags
            // unchanged.
            comObject.SetWorkStationLockStateV2((int)state, lockWorkstation, slingshotMode);
        }

        public override bool WaitForLock()
        {
            var comObject = GetCommObject();
            return comObject.WaitForLock();
        }

        public override bool WaitForUnlock()
        {
            var comObject = GetCommObject();
            return comObject.WaitForUnlock();
        }

        public override bool IsRfidConnected()
        {
            var comObject = GetCommObject();
            return comObject.IsReaderConnected();
        }

        public override bool EnableTapToLogoff(bool enable)
        {
            var comObject = GetCommObject();
            return comObject.EnableTapToLogoff(enable);
        }

        public override (bool, string) GetRfidData()
        {
            var comObject = GetCommObject();
            // A null data value is returned as an empty string, so callers always get a non-null
            // string.
            var result = comObject.GetTappedRfid(out var data);

            return (result, data?.ToString() ?? string.Empty);
        }

        public override bool StartRfidMonitoring()
        {
            var comObject = GetCommObject();
            return comObject.StartRfidMonitoring();
        }

        public override bool CancelRfidMonitoring()
        {
            var comObject = GetCommObject();
            // Cancellation is carried out by the agent's CancelNarratorFlow call.
            return comObject.CancelNarratorFlow();
        }

        public override (bool, int, WorkStationInfo) WaitForStatusChange(int epoch)
        {
            var comObject = GetCommObject();
            // Blocks in the agent with the caller's epoch; the struct result carries the new
            // state, and its string fields are cleaned by RemoveNull before use.
            var status = comObject.WaitForStatusChange(epoch, out var result);

            // The binary timestamp is turned into a DateTime and formatted as day, abbreviated
            // month, year and 24-hour time, using the current culture's month names.
            var state = new WorkStationInfo(
                (WorkStationLockStates)result.State,
                (SessionEndBehavior)result.SessionEndAction,
                UtilFunctions.RemoveNull(result.UserName),
                UtilFunctions.RemoveNull(result.Domain),
                DateTime.FromBinary(result.Timestamp).ToString("dd-MMM-yyyy HH:mm:ss"),
                UtilFunctions.RemoveNull(result.DnsDomain),
                result.DiagnosticsEnabled,
                result.Epoch,
                2,
                result.reAuthUponTimeout == 1);

            // The middle tuple value is always 0; the current epoch is carried inside the
            // WorkStationInfo instead.
            return (status, 0, state);
        }

        public override bool NotifyLoginResult(bool result, int resultCode)
        {
            var comObject = GetCommObject();
            // Adds the machine name and local IP address to the reported result, as Authenticate
            // does.
            return comObject.NotifyLoginResult(result, resultCode, Environment.MachineName, UtilFunctions.GetLocalIPAddress());
        }
    }
}
