/*
 * Stands in for a real workstation controller with fixed answers, keeping lock state only in the
 * LocalStateManager singleton. Setting a lock state changes that stored state, and reading the
 * lock state returns it. All other operations return constants without doing any work.
 */
using MibeRen.Epic.Shared;

namespace DrareDor.SubSpace
{
    class MockCitrixController : WorkStationController
    {
        public override (string, string) Authenticate(string samlAudience)
        {
            // Always returns the same fixed username and assertion, whatever audience is given.
            return ("TESTUSER", "Sample assertion");
        }

        public override bool IsWorkstationUnlocked()
        {
            return false;
        }

        public override (bool, int, WorkStationInfo) GetWorkStationLockState()
        {
            bool success = false;
            WorkStationInfo info = default;

            // When no state manager instance is available, the result is false and the record is
            // left at its default.
            var stateManager = LocalStateManager.GetInstance();
            if (stateManager != null)
            {
                info = stateManager.GetState();
                success = true;
            }

            // The middle value is the stored lock state as an integer, so it matches the state
            // inside the returned record.
            return (success, (int)info.State, info);
        }

        public override void SetWorkStationLockState(WorkStationLockStates state)
        {
            // Delegates with lockWorkstation 0; the V1 method ignores that argument anyway.
            SetWorkStationLockStateV1(state, 0);
        }

        public override void SetWorkStationLockStateV1(WorkStationLockStates state, int lockWorkstation = 0)
        {
            var stateManager = LocalStateManager.GetInstance();
            if (stateManager != null)
            {
                // Reads the whole stored record, changes only its lock state and hands it back to
                // UpdateState, so the other stored fields keep their values.
                var current = stateManager.GetState();
                current.State = state;
                stateManager.UpdateState(current);
            }
        }

        public override bool WaitForLock()
        {
            return true;
        }

        public override bool WaitForUnlock()
        {
            return true;
        }

        public override bool IsRfidConnected()
        {
            return true;
        }

        public override bool EnableTapToLogoff(bool enable)
        {
            return true;
        }

        public override (bool, string) GetRfidData()
        {
            // Reports success with a fixed data string on every call.
            return (true, "1da2fa");
        }

        public override bool StartRfidMonitoring()
        {
            return true;
        }

        public override bool CancelRfidMonitoring()
        {
            return true;
        }

        public override bool IsChannelAvailable()
        {
            return true;
        }

        public override (bool, int, WorkStationInfo) WaitForStatusChange(int epoch)
        {
            // Returns at once with false and a default record instead of waiting for a change.
            return (false, 0, default(WorkStationInfo));
        }

        public override bool NotifyLoginResult(bool result, int resultCode)
        {
            return true;
        }

        /// <summary>
        /// Has no effect, so the stored state is unchanged; only SetWorkStationLockState and
        /// SetWorkStationLockStateV1 update it.
        /// </summary>
        public override void SetWorkStationLockStateV2(WorkStationLockStates state, int lockWorkstation = 0, int slingshotMode = 0)
        {

        }
    }
}
