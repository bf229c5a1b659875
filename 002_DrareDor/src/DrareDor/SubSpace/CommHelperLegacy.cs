/*
 * Implements the same workstation operations as the current helper against the older agent COM
 * interface, which takes fewer arguments and returns fewer values. The agent object is created
 * lazily on first use and shared by all methods of the instance. Where the older interface has no
 * counterpart, methods return fixed values instead of calling the agent.
 */
using System;
using MibeRen.Epic.Shared;

namespace DrareDor.SubSpace
{
    class CommHelperLegacy : CommHelper
    {
        IMibeRenAgentCommLegacy? _comObject = null;
        /// <summary>
        /// Same lazy creation as the current helper, but through the legacy factory, so the two
        /// helpers never share an agent object.
        /// </summary>
        IMibeRenAgentCommLegacy GetCommObject() => _comObject ?? (_comObject = Ole32.CreateInstanceLegacy());

        public override (string, string) Authenticate(string samlAudience)
        {
            var comObject = GetCommObject();

            // The legacy call takes only the SAML audience; no machine name or IP address is sent.
            comObject.AuthenticateEpic(samlAudience, out var username, out var signedAssertion);

            return (username.ToString(), signedAssertion.ToString());
        }

        public override bool IsWorkstationUnlocked()
        {
            var comObject = GetCommObject();
            var state = (WorkStationLockStates)comObject.GetWorkStationLockState(
                out var username,
                out var domain,
                out var timestamp);

            return state == WorkStationLockStates.eWorkstationUnlocked || state == WorkStationLockStates.eCmdUnlocked;
        }

        public override (int, WorkStationInfo) GetWorkStationLockState()
        {
            var comObject = GetCommObject();
            // The legacy interface gives no reauthentication out value, so none is read.
            var result = comObject.GetWorkStationLockStateV1(
                out var username,
                out var domain,
                out var lockDateTime,
                out var dnsdomain,
                out var sessionEndAction,
                out var diagEnabled);

            // Epoch is fixed at 0 and the reauthentication flag at false, since neither is
            // available from this interface.
            var state = new WorkStationInfo(
                (WorkStationLockStates)result,
                (SessionEndBehavior)sessionEndAction,
                username.ToString(),
                domain.ToString(),
                lockDateTime.ToString(),
                dnsdomain.ToString(),
                diagEnabled,
                0,
                1,
                false);

            return (result, state);
        }

        public override void SetWorkStationLockState(WorkStationLockStates state, int lockWorkstation = 0, int slingshotMode = 0)
        {
            var comObject = GetCommObject();

            // Only the state is passed on; the lockWorkstation and slingshotMode arguments are
            // accepted for the shared signature but not forwarded.
            comObject.SetWorkStationLockState((int)state);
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
            return comObject.CancelNarratorFlow();
        }

        public override (bool, int, WorkStationInfo) WaitForStatusChange(int epoch)
        {
            // Builds a placeholder record without calling the agent: default lock state, lock
            // session-end action, empty names, the current UTC time and diagnostics on.
            var workStationInfo = new WorkStationInfo(
                default(WorkStationLockStates),
                SessionEndBehavior.eLockAction,
                "",
                "",
                DateTime.UtcNow.ToString("dd-MMM-yyyy HH:mm:ss"),
                "",
                true,
                0,
                1,
                false);

            // Returns false at once rather than blocking.
            return (false, 0, workStationInfo);
        }

        public override bool NotifyLoginResult(bool result, int resultCode)
        {
            // Nothing is sent to the agent; the result is always false.
            return false;
        }
    }
}
