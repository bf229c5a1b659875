/*
 * Wraps one agent communication object of type IMibeRenAgentComm, created on first use and then
 * reused, and turns its raw results into .NET values. Each public method fetches that object and
 * forwards to a single agent call, turning out parameters into strings, tuples or WorkStationInfo.
 * Raw integers from the agent are cast to WorkStationLockStates and SessionEndBehavior. All public
 * methods are virtual, so a subclass can replace any single call.
 */
using System;
using MibeRen.Epic.Shared;

namespace DrareDor.SubSpace
{
    internal class CommHelper
    {
        /// <summary>
        /// Stays null until the first GetCommObject call; after that every method of this instance
        /// uses the same object.
        /// </summary>
        private IMibeRenAgentComm _comObject = null;

        private IMibeRenAgentComm GetCommObject()
        {
            if (_comObject is null)
                _comObject = Ole32.CreateInstance();
            return _comObject;
        }

        public virtual (string, string) Authenticate(string samlAudience)
        {
            // Sends the audience together with the machine name and local IP address, and returns
            // the two out values as (authenticate message, SAML response) strings.
            var agentComm = GetCommObject();
            agentComm.AuthenticateEpic(samlAudience, Environment.MachineName, UtilFunctions.GetLocalIPAddress(), out var authenticateMessage, out var samlResponse);
            return (authenticateMessage.ToString(), samlResponse.ToString());
        }
        public virtual bool IsWorkstationUnlocked()
        {
            var agentComm = GetCommObject();
            // The three out values are thrown away. Only the V1 and V2 unlocked states count as
            // unlocked; locked, unknown or any other value gives false.
            var result = (WorkStationLockStates)agentComm.GetWorkStationLockState(out _, out _, out _);
            return (result == WorkStationLockStates.WorkStationUnlockedV2 || result == WorkStationLockStates.WorkStationUnlockedV1);
        }

        public virtual (int, WorkStationInfo) GetWorkStationLockState()
        {
            var agentComm = GetCommObject();
            // The reAuthUponTimeout out value is an integer flag: only 1 becomes true and every
            // other value becomes false. The raw state is returned beside the decoded info.
            int state = agentComm.GetWorkStationLockStateV1(out var userName, out var domain, out var timeStamp, out var dnsDomain, out var sessionEndAction, out var diagnosticsEnabled, out var reAuthUponTimeout);
            var result = new WorkStationInfo((WorkStationLockStates)state, (SessionEndBehavior)sessionEndAction, userName.ToString(), domain.ToString(), timeStamp.ToString(), dnsDomain.ToString(), diagnosticsEnabled, reAuthUponTimeout: reAuthUponTimeout == 1);
            return (state, result);
        }

        public virtual void SetWorkStationLockState(WorkStationLockStates state, int lockWorkstation = 0, int slingshotMode = 0)
        {
            var agentComm = GetCommObject();
            // The enum and both flags go to the V2 call as plain integers. Both flags default to
            // 0.
            agentComm.SetWorkStationLockStateV2((int)state, lockWorkstation, slingshotMode);
        }

        public virtual bool WaitForLock()
        {
            var agentComm = GetCommObject();
            return agentComm.WaitForLock();
        }

        public virtual bool WaitForUnlock()
        {
            var agentComm = GetCommObject();
            return agentComm.WaitForUnlock();
        }

        public virtual bool IsRfidConnected()
        {
            var agentComm = GetCommObject();
            return agentComm.IsReaderConnected();
        }

        public virtual bool EnableTapToLogoff(bool enable)
        {
            var agentComm = GetCommObject();
            return agentComm.EnableTapToLogoff(enable);
        }

        public virtual (bool, string) GetRfidData()
        {
            var agentComm = GetCommObject();
            bool success = agentComm.GetTappedRfid(out var rfidUuid);
            // A null identifier is returned as an empty string, so callers must check the success
            // flag rather than test for null.
            return (success, rfidUuid?.ToString() ?? "");
        }

        public virtual bool StartRfidMonitoring()
        {
            var agentComm = GetCommObject();
            return agentComm.StartRfidMonitoring();
        }

        public virtual bool CancelRfidMonitoring()
        {
            var agentComm = GetCommObject();
            // Cancelling goes through the agent's CancelNarratorFlow call; no agent call is named
            // for RFID cancellation.
            return agentComm.CancelNarratorFlow();
        }

        public virtual (bool, int, WorkStationInfo) WaitForStatusChange(int epoch)
        {
            var agentComm = GetCommObject();
            // The epoch is passed straight to the agent. String fields are cleaned with
            // RemoveNull, and the binary timestamp is turned back into a DateTime and formatted as
            // two-digit day, short month name, four-digit year and 24-hour time. The middle
            // element of the returned tuple is always 0.
            bool result = agentComm.WaitForStatusChange(epoch, out var workStationLockState);
            var cInfo = new WorkStationInfo((WorkStationLockStates)workStationLockState.State, (SessionEndBehavior)workStationLockState.SessionEndAction, 
                                    workStationLockState.UserName.RemoveNull(),
                                    workStationLockState.Domain.RemoveNull(), 
                                    DateTime.FromBinary(workStationLockState.Timestamp).ToString("dd-MMM-yyyy HH:mm:ss"), 
                                    workStationLockState.DnsDomain.RemoveNull(),
                                    workStationLockState.DiagnosticsEnabled,
                                    workStationLockState.Epoch,
                                    2,
                                    reAuthUponTimeout: workStationLockState.reAuthUponTimeout == 1);

            return (result,0, cInfo);
        }

        public virtual bool NotifyLoginResult(bool result, int resultCode)
        {
            var agentComm = GetCommObject();
            // Reports the login outcome and code along with the machine name and local IP address,
            // as Authenticate does.
            return agentComm.NotifyLoginResult(result, resultCode, Environment.MachineName, UtilFunctions.GetLocalIPAddress());
        }
    }
}
