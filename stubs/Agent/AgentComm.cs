// Stand-in for the workstation agent (MibeRen.Agent.Comm.exe), the out-of-process COM server the
// plug-in reaches through Ole32. Under Mono, activation by ProgID makes this class. It keeps the
// workstation's lock state in memory, gets assertions for the signed-in user from the
// authentication server named in the plug-in's settings, and reads badge taps from a file.
// Settings: STUB_AGENT_USER (the signed-in user, default alice), STUB_AGENT_STATE (the starting
// lock state, default Locked), STUB_BADGE_FILE (the badge reader: present when set; each line
// written to the file is one tap, taken in order).
using MibeRen.Epic.Shared;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MibeRen.Agent.Comm
{
    [ComVisible(true)]
    [ProgId("MibeRen.Agent.Comm")]
    public class AgentComm : IMibeRenAgentComm, IMibeRenAgentCommLegacy
    {
        private static readonly object _lock = new object();
        private static WorkStationLockStates _state = ParseState(Environment.GetEnvironmentVariable("STUB_AGENT_STATE"));
        private static int _epoch;
        private static DateTime _changed = DateTime.UtcNow;
        private static bool _monitoring;

        /// <summary>
        /// The last NotifyLoginResult: result and code.
        /// </summary>
        public static (bool result, int code)? LastLoginResult { get; private set; }

        public static string UserName => Environment.GetEnvironmentVariable("STUB_AGENT_USER") ?? "alice";

        public static WorkStationLockStates State
        {
            get { lock (_lock) return _state; }
            set
            {
                lock (_lock)
                {
                    _state = value;
                    _epoch++;
                    _changed = DateTime.UtcNow;
                    Monitor.PulseAll(_lock);
                }
            }
        }

        private static WorkStationLockStates ParseState(string name)
        {
            return Enum.TryParse(name, out WorkStationLockStates state) ? state : WorkStationLockStates.Locked;
        }

        private static string BadgeFile => Environment.GetEnvironmentVariable("STUB_BADGE_FILE");

        /// <summary>
        /// An assertion for the signed-in user from the authentication server.
        /// </summary>
        public bool AuthenticateEpic(string samlAudience, string machineName, string ipAddress, out StringBuilder loggedOnUser, out StringBuilder samlAssertion)
        {
            loggedOnUser = new StringBuilder();
            samlAssertion = new StringBuilder();
            var config = ConfigHelper.LoadConfig();
            var request = new DataModels.EpicAuthenticationRequest(UserName, samlAudience, machineName, Environment.UserDomainName, null, DataModels.MakeDeviceInfo(machineName));
            var response = HttpHandler.PerformHttpRequestAsync<DataModels.EpicAuthenticationRequest, DataModels.EpicAuthenticationResponse>(
                request, config.ServerUrl + "/EpicAuthentication", config.ApplicationId, config.ApplicationKey, Guid.NewGuid().ToString(), config.ServerUrl, CancellationToken.None).GetAwaiter().GetResult();
            if (response.ResponseCode != 1)
                return false;
            loggedOnUser.Append(UserName);
            samlAssertion.Append(response.SamlAssertion);
            return true;
        }

        public bool AuthenticateEpic(string samlAudience, out StringBuilder loggedOnUser, out StringBuilder samlAssertion)
        {
            return AuthenticateEpic(samlAudience, Environment.MachineName, UtilFunctions.GetLocalIPAddress(), out loggedOnUser, out samlAssertion);
        }

        public int GetWorkStationLockState(out StringBuilder userName, out StringBuilder domain, out StringBuilder timestamp)
        {
            return GetWorkStationLockStateV1(out userName, out domain, out timestamp, out _, out _, out _, out int _);
        }

        public int GetWorkStationLockStateV1(out StringBuilder userName, out StringBuilder domain, out StringBuilder timestamp, out StringBuilder dnsDomain,
            out int sessionEndAction, out bool diagnosticsEnabled, out int reAuthUponTimeout)
        {
            lock (_lock)
            {
                userName = new StringBuilder(UserName);
                domain = new StringBuilder(Environment.UserDomainName);
                timestamp = new StringBuilder(_changed.ToString("dd-MMM-yyyy HH:mm:ss"));
                dnsDomain = new StringBuilder(Environment.GetEnvironmentVariable("USERDNSDOMAIN") ?? string.Empty);
                sessionEndAction = (int)SessionEndBehavior.None;
                diagnosticsEnabled = false;
                reAuthUponTimeout = 0;
                return (int)_state;
            }
        }

        public int GetWorkStationLockStateV1(out StringBuilder userName, out StringBuilder domain, out StringBuilder timestamp, out StringBuilder dnsDomain,
            out int sessionEndAction, out bool diagnosticsEnabled)
        {
            return GetWorkStationLockStateV1(out userName, out domain, out timestamp, out dnsDomain, out sessionEndAction, out diagnosticsEnabled, out int _);
        }

        public void SetWorkStationLockState(int state) => State = (WorkStationLockStates)state;

        public void SetWorkStationLockStateV1(int state, int lockWorkstation) => State = (WorkStationLockStates)state;

        public void SetWorkStationLockStateV2(int state, int lockWorkstation, int slingshotMode) => State = (WorkStationLockStates)state;

        /// <summary>
        /// Waits up to 30 s for a state change after the given epoch.
        /// </summary>
        public bool WaitForStatusChange(int epoch, out WorkStationInfoNative workstationInfo)
        {
            lock (_lock)
            {
                bool changed = _epoch != epoch || Monitor.Wait(_lock, TimeSpan.FromSeconds(30));
                workstationInfo = new WorkStationInfoNative
                {
                    Epoch = _epoch,
                    State = (int)_state,
                    SessionEndAction = (int)SessionEndBehavior.None,
                    Timestamp = _changed.ToBinary(),
                    UserName = UserName,
                    Domain = Environment.UserDomainName,
                    DnsDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN") ?? string.Empty
                };
                return changed;
            }
        }

        public bool WaitForLock() => WaitFor(WorkStationLockStates.Locked);

        public bool WaitForUnlock() => WaitFor(WorkStationLockStates.Unlocked);

        private static bool WaitFor(WorkStationLockStates state)
        {
            lock (_lock)
            {
                var until = DateTime.UtcNow.AddSeconds(30);
                while (_state != state && DateTime.UtcNow < until)
                    Monitor.Wait(_lock, until - DateTime.UtcNow);
                return _state == state;
            }
        }

        public bool NotifyLoginResult(bool status, int statusCode, string machineName, string ipAddress)
        {
            LastLoginResult = (status, statusCode);
            return true;
        }

        public bool IsReaderConnected() => !string.IsNullOrEmpty(BadgeFile);

        public bool EnableTapToLogoff(bool enable) => IsReaderConnected();

        public bool StartRfidMonitoring()
        {
            _monitoring = true;
            return IsReaderConnected();
        }

        public bool CancelNarratorFlow()
        {
            _monitoring = false;
            return true;
        }

        /// <summary>
        /// The next tap from the badge file, or false with nothing when there is none.
        /// </summary>
        public bool GetTappedRfid(out StringBuilder rfidData)
        {
            rfidData = new StringBuilder();
            string file = BadgeFile;
            if (string.IsNullOrEmpty(file))
                return false;
            lock (_lock)
            {
                var taps = File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList() : null;
                if (taps == null || taps.Count == 0)
                    return false;
                rfidData.Append(taps[0].Trim());
                File.WriteAllLines(file, taps.Skip(1));
                return true;
            }
        }

        public static bool Monitoring => _monitoring;

        // Members the plug-in never calls: the agent's other sign-in paths.
        public bool Authenticate(string userName, string samlAudience, string domain, bool reAuth, out StringBuilder samlAssertion) => throw new NotSupportedException();
        public bool AuthenticateRFID(out string userName) => throw new NotSupportedException();
        public bool AuthenticatePassword(string userName, string password) => throw new NotSupportedException();
        public bool AuthenticateSecondFactor(string userName, string otp, string samlAudience) => throw new NotSupportedException();
        public bool AuthenticateUser(string userName, int usageScenario, string displayUserName, string mode, bool allowClose, bool serviceStopped, IntPtr owner,
            out int credSize, out byte[] credBuffer, ref int userInfoSize, out StringBuilder userInfo) => throw new NotSupportedException();
        public bool AbortAuth() => throw new NotSupportedException();
        public bool GetUserAuthFactors(out StringBuilder authFactorJson) => throw new NotSupportedException();
        public bool GetNarratorRfid(out StringBuilder rfidData) => throw new NotSupportedException();
        public bool GetMibeRenConfig(out StringBuilder applicationId, out StringBuilder applicationKey, out StringBuilder serverUrl) => throw new NotSupportedException();
    }
}
