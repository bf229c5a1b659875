/*
 * Connects the application to a hub and then watches the workstation's lock state and signed-in
 * user, turning changes into hub actions. StartSubspaceHandler checks the context, opens or
 * creates a named unlock event, hooks session-switch notifications, loads certificates, gets a
 * static token and registers a dynamic client id when none is saved, and subscribes only once a
 * dynamic access token is obtained. A successful subscription starts two unawaited tasks:
 * WaitForStateChange, which compares each controller reading with LocalStateManager's stored
 * state, and the hub handler's monitoring task. All state is static and shared by those tasks and
 * the session-switch handler. Terminate cancels the shared token source, which ends the polling
 * loop and its delays.
 */
using MibeRen.Epic.Shared;
using Microsoft.Win32;
using NLog;
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace DrareDor.SubSpace
{
    /// <summary>
    /// Every member except the finalizer is static, so one set of tokens, handlers and state is
    /// shared by all callers in the process.
    /// </summary>
    public class SubspaceHelper
    {
        private static readonly Logger _logger = LogManager.GetLogger("sst-subspace");

        /// <summary>
        /// Set after the first StartSubspaceHandler call whose context passes the checks, even when
        /// that start threw, so later calls do nothing.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Starts empty, so GetStaticClToken returns an empty string until a non-empty token has
        /// been stored.
        /// </summary>
        private static string _staticClToken = string.Empty;
        private static CertificateManager _certificateManager = null;
        /// <summary>
        /// Manual-reset event opened or created under _appUnlockEventName. It stays signaled or
        /// unsignaled until SetUnlocked, SetLocked or SetLoggedOff changes it, and it stays null if
        /// neither opening nor creating succeeded.
        /// </summary>
        private static EventWaitHandle _appUnlockEvent = null;
        /// <summary>
        /// Stays null unless a dynamic access token was obtained during start.
        /// </summary>
        private static HyperDriveHubHandler _hubHandler = null;
        /// <summary>
        /// The class holds a single token source and never replaces it. After TerminateAsync
        /// cancels it, a polling loop started later would exit at its first check.
        /// </summary>
        private static readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private static bool _statePollTaskRunning = false;
        /// <summary>
        /// Assigned on every public StartSubspaceHandler call before the _initialized check, so
        /// even calls that do nothing else replace the context that ReInitiateSsoAsync reads.
        /// </summary>
        private static EpicContext _epicContext = null;
        // status update
        public delegate void UpdateStatusDelegate(String message);

        public static UpdateStatusDelegate UpdateStatusFunc { get; set; } = null;

        ~SubspaceHelper()
        {
            _cancellationTokenSource?.Dispose();
        }
  
        public static string GetStaticClToken()
        {
            return _staticClToken;
        }

        /// <summary>
        /// A null or empty token is ignored and the previous value kept, so a failed fetch that
        /// returns an empty string does not clear an earlier token.
        /// </summary>
        public static void SetStaticClToken(string token)
        {
            if (IsValidString(token))
            {
                _staticClToken = token;
            }
        }

        public static string GetDynamicClToken()
        {
            return _dynamicClToken;
        }
        /// <summary>
        /// Same rule as the static token: null or empty values leave the stored dynamic token
        /// unchanged.
        /// </summary>
        public static void SetDynamicClToken(string value)
        {
            if (IsValidString(value))
            {
                _dynamicClToken = value;
            }
        }

        public static CertificateManager GetCertificateManager()
        {
            return _certificateManager;
        }

        /// <summary>
        /// Loads the subspace certificate before creating the app certificate from the configured
        /// string. Both calls are skipped if Instance returns null.
        /// </summary>
        public static void Initialize(string cert)
        {
            _certificateManager = CertificateManager.Instance();

            _certificateManager?.LoadSubspaceCertificate();
            _certificateManager?.CreateAppCertificate(cert);
        }

        /// <summary>
        /// Returns false when no event with that name exists. On success, _appUnlockEvent receives
        /// a handle to the existing event, so this process shares the state of whichever process
        /// created it.
        /// </summary>
        private static bool _OpenExistingEvent()
        {
            return EventWaitHandle.TryOpenExisting(_appUnlockEventName, out _appUnlockEvent);
        }

        /// <summary>
        /// The event starts unsignaled (false) and, being manual-reset, stays signaled after Set
        /// until Reset is called.
        /// </summary>
        private static void _CreateEvent()
        {            
            _appUnlockEvent = new EventWaitHandle(false, EventResetMode.ManualReset, _appUnlockEventName);
        }

        private static void _CreateNewEvent()
        {
            ErrorHandler.CatchError(_CreateEvent);                
        }

        /// <summary>
        /// Completes after a 500 ms delay and does no other work.
        /// </summary>
        private static async Task _AbortOnErrorAsync()
        {
            await Task.Delay(500);
        }

        /// <summary>
        /// The first process to run creates the event and later ones open it, so each ends up
        /// holding a handle to the same named event.
        /// </summary>
        public static void EnsureSingleInstance()
        {
            if (!_OpenExistingEvent())
            {
                _CreateNewEvent();
            }            
        }
       
        /// <summary>
        /// Processes share the event through this exact name, so changing it stops this process
        /// from seeing an event created under the old name.
        /// </summary>
        private const string _appUnlockEventName = "SSLauncher_C19B98AF-F920-40DA-9E2A-5CF1B15D9922_Unlock";

        /// <summary>
        /// Rejects only null and empty strings. A whitespace-only hub URL or topic still counts as
        /// valid.
        /// </summary>
        private static bool IsValidString(string str)
        {
            return !string.IsNullOrEmpty(str);   
        }

        private static bool IsValidTopic(string hubTopic)
        {
            return IsValidString(hubTopic);
        }

        private static bool IsValidHubUrl(string hubUrl)
        {
            return IsValidString(hubUrl);
        }

        /// <summary>
        /// Proceeds only when not yet initialized and both HubUrl and HubTopic are non-empty. For
        /// example, a first call with an empty topic does nothing and leaves _initialized false, so
        /// a later call with a valid topic still starts.
        /// </summary>
        public static void StartSubspaceHandler(EpicContext epicContext, ConfigModel configModel)
        {
            _epicContext = epicContext;    
            // Ensure multiple invocations are impossible
            if (!_initialized && IsValidHubUrl(_epicContext.HubUrl) && IsValidTopic(_epicContext.HubTopic))
            {
                _logger.Trace("StartSubspaceHandler starts");
                EnsureSingleInstance();
                // The handler is attached before the start attempt and is not detached when that
                // attempt throws, so remote connect and disconnect handling stays active even
                // after a failed start.
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                try
                {
                    StartSubspaceHandler(_epicContext.HubUrl, _epicContext.HubTopic, configModel);
                }
                catch (Exception ex)
                {
                    string error = "StartSubspaceHandler exception " + ex.Message;
                    _logger.Error(error);
                    _AbortOnErrorAsync();
                }
                // Reached after both success and a caught exception, which blocks any retry
                // through this method.
                _initialized = true;
            }           
        }
       
        /// <summary>
        /// Builds a handler for the given client id and reports only whether it returned a
        /// non-empty token. This method does not keep the token string.
        /// </summary>
        private static bool GetAccessToken(string url, string clientId, CancellationToken token)
        {
            bool success = false;

            DynamicClientHandler dynamicClientHandler = new DynamicClientHandler(url, clientId, token);

            string dynToken = dynamicClientHandler.GetAccessToken();
            if (!string.IsNullOrEmpty(dynToken))
            {
                _logger.Trace("Got dynamic token");
                success = true;
            }

            return success;
        }

        private static void StartSubspaceHandler(string hubUrl, string hubTopic, ConfigModel configModel)
        {           
            // Certificates are set up first, and this call goes through CatchError, so the token
            // and subscription steps below still run when it fails.
            ErrorHandler.CatchError(Initialize, configModel.AppCertificate);

            // A saved DynamicClientId skips registration entirely. Only a missing one triggers the
            // static-token flow.
            if (string.IsNullOrEmpty(configModel.DynamicClientId))
            {
                // Use static client when register a dynamic clientId
                StaticClientHandler staticClientHandler = new StaticClientHandler(hubUrl, _cancellationTokenSource.Token);
                string staticToken = staticClientHandler.GetAccessToken();
                SetStaticClToken(staticToken);
                // Registration is tried only with a non-empty static token. Otherwise
                // DynamicClientId stays empty and GetAccessToken below runs with an empty client
                // id.
                if (!string.IsNullOrEmpty(staticToken))
                {
                    // Save dynamic client id
                    ContextHelper.JoinableTaskFactory.Run(async () =>
                    {
                        DynamicClientHandler dynamicClientHandler = new DynamicClientHandler(hubUrl, string.Empty, _cancellationTokenSource.Token);
                        string dynamicClientId = await dynamicClientHandler.RegisterDynamicClientAsync(configModel.ClientId, staticToken);
                        if (!string.IsNullOrEmpty(dynamicClientId))
                        {
                            configModel.DynamicClientId = dynamicClientId;
                            // Saving the id means later starts skip registration and use it
                            // directly.
                            ConfigHelper.SaveConfig(configModel);
                        }
                    });
                }
            }

            // The hub handler is created and subscribed only when the dynamic client yields a
            // non-empty access token.
            if (GetAccessToken(hubUrl, configModel.DynamicClientId, _cancellationTokenSource.Token))
            {
                _hubHandler = new HyperDriveHubHandler(hubUrl, hubTopic, configModel, _epicContext, _cancellationTokenSource.Token);
                try
                {
                    if (_hubHandler != null)
                    {
                        // Blocks on SubscribeAsync and receives a pair: Item1 is the success flag
                        // and Item2 the URL handed to the monitoring task.
                        var subscriptionResult = Task.Run(() => _hubHandler.SubscribeAsync()).GetAwaiter().GetResult();
                        bool success = subscriptionResult.Item1;
                        string url = subscriptionResult.Item2;

                        if (success)
                        {
                            // Both tasks run unawaited, so this method returns while they run.
                            // WaitForStateChange continues until the shared token is cancelled.
                            Task.Run(() => WaitForStateChange());
                            Task.Run(async () => await _hubHandler.HubMonitoringTaskAsync(url));
                        }
                        else
                        {
                            _logger.Warn("Failed to subscribe");
                        }
                    }
                }
                catch (Exception ex)
                {
                    string error = "StartSubspaceHandlerAsync " + ex.Message;
                    _logger.Warn(error);
                }
            }
            else
            {
                _logger.Warn("Failed to get static token");
            }
        }

        /// <summary>
        /// Epoch from the last successful WaitForStatusChange, passed back on the next call. It
        /// starts at 0 and changes only when a reading reports success.
        /// </summary>
        private static int _epoch = 0;
        /// <summary>
        /// Changed only through SetDynamicClToken.
        /// </summary>
        private static string _dynamicClToken = string.Empty;

        // Set EPIC/Auth locked status
        public static void SetLocked()
        {
            // Resets the shared event before recording Locked. Does nothing if the event was never
            // opened or created.
            _appUnlockEvent?.Reset();

            LocalStateManager.GetInstance()?.SetWorkStationLockState(WorkStationLockStates.Locked);
        }

        public static void SetLoggedOff()
        {
            // Same sequence as SetLocked, but records LoggedOff instead.
            _appUnlockEvent?.Reset();

            LocalStateManager.GetInstance()?.SetWorkStationLockState(WorkStationLockStates.LoggedOff);
        }

        private static bool IsUnknown(WorkStationLockStates state)
        {
            return state == WorkStationLockStates.Unknown;
        }

        /// <summary>
        /// The arguments are (new reading, stored state). Locked, Secured or LoggedOff followed by
        /// either unlocked state counts, so Secured then UnlockedWithDSUser gives true, while
        /// Unknown then Unlocked gives false.
        /// </summary>
        private static bool _HasBeenUnlocked(WorkStationLockStates curState, WorkStationLockStates prevState)
        {
            return 
                (prevState == WorkStationLockStates.Locked || prevState == WorkStationLockStates.Secured || prevState == WorkStationLockStates.LoggedOff) &&
                (curState == WorkStationLockStates.Unlocked || curState == WorkStationLockStates.UnlockedWithDSUser);            
        }

        /// <summary>
        /// Only a move from an unlocked state counts. Secured followed by Locked gives false.
        /// </summary>
        private static bool _HasBeenLocked(WorkStationLockStates curState, WorkStationLockStates prevState)
        {
            return
                (prevState == WorkStationLockStates.Unlocked || prevState == WorkStationLockStates.UnlockedWithDSUser) &&
                curState == WorkStationLockStates.Locked;
        }

        /// <summary>
        /// Counts a move from either unlocked state to Secured and nothing else.
        /// </summary>
        private static bool _HasBeenSecured(WorkStationLockStates curState, WorkStationLockStates prevState)
        {
            return
                (prevState == WorkStationLockStates.Unlocked || prevState == WorkStationLockStates.UnlockedWithDSUser) &&
                curState == WorkStationLockStates.Secured;
        }

        /// <summary>
        /// Counts a move from either unlocked state to LoggedOff and nothing else.
        /// </summary>
        private static bool _HasBeenLoggedOff(WorkStationLockStates curState, WorkStationLockStates prevState)
        {
            return
                (prevState == WorkStationLockStates.Unlocked || prevState == WorkStationLockStates.UnlockedWithDSUser) &&
                curState == WorkStationLockStates.LoggedOff;
        }

        /// <summary>
        /// True only when the stored and new states are both unlocked variants and the domain, user
        /// name or DNS domain differs ignoring case. For example, user "ABC" versus "abc" with
        /// equal domains gives false. A null name versus an empty string counts as different,
        /// because null?.ToLower() stays null.
        /// </summary>
        private static bool _DetectUserAndStateChange(WorkStationInfo winfo)
        {                     
            // Without a LocalStateManager instance, the comparison runs against a default
            // WorkStationInfo whose strings are null.
            WorkStationInfo curState = LocalStateManager.GetInstance()?.GetState() ?? default(WorkStationInfo);

            if ((curState.State == WorkStationLockStates.Unlocked || curState.State == WorkStationLockStates.UnlockedWithDSUser) &&
                       (winfo.State == WorkStationLockStates.Unlocked || winfo.State == WorkStationLockStates.UnlockedWithDSUser))
            {
                // Win + L the background process gets the state as lock the first time but we get it as unlocked when this routine is run again
                // That is why we test here for the workstation state being unlcoked or locked.
                if (curState.Domain?.ToLower() != winfo.Domain?.ToLower() ||
                    curState.UserName?.ToLower() != winfo.UserName?.ToLower() ||
                    curState.DnsDomain?.ToLower() != winfo.DnsDomain?.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike _DetectUserAndStateChange, this accepts any state, locked ones included, as long
        /// as the stored and new states are equal and the identity differs ignoring case.
        /// </summary>
        private static bool _DetectUserChange(WorkStationInfo winfo)
        {
            WorkStationInfo curState = LocalStateManager.GetInstance()?.GetState() ?? default(WorkStationInfo);

            if (curState.State == winfo.State)
            {
                if (curState.UserName?.ToLower() != winfo.UserName?.ToLower() ||
                        curState.Domain?.ToLower() != winfo.Domain?.ToLower() ||
                         curState.DnsDomain?.ToLower() != winfo.DnsDomain?.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        private static bool _IsLoggedOff()
        {
            // Reads None when no LocalStateManager instance exists, so both this check and
            // _IsSecured then return false.
            LocalStateManager.LocalStates state = LocalStateManager.GetInstance()?.GetLocalState() ?? LocalStateManager.LocalStates.None;
            return state == LocalStateManager.LocalStates.LoggedOff;
        }

        private static bool _IsSecured()
        {
            LocalStateManager.LocalStates state = LocalStateManager.GetInstance()?.GetLocalState() ?? LocalStateManager.LocalStates.None;
            return state == LocalStateManager.LocalStates.Secured;
        }

        private static void LogStates(WorkStationInfo winfo, WorkStationInfo curState)
        {
            _logger.Info(string.Format("new state:{0} userName:{1} domain:{2} timestamp:{3} dnsDomain:{4}", winfo.State.ToString(), winfo.UserName, winfo.Domain, winfo.Timestamp, winfo.DnsDomain));
            _logger.Info(string.Format("current state:{0} userName:{1} domain:{2} timestamp:{3} dnsDomain:{4}", curState.State.ToString(), curState.UserName, curState.Domain, curState.Timestamp, curState.DnsDomain));
        }

        /// <summary>
        /// Authenticates directly only when the context supports asynchronous work and both a host
        /// and a workflow handler exist; otherwise it asks the hub to secure. Each caller in this
        /// class checks _hubHandler for null before calling.
        /// </summary>
        private static async Task ReInitiateSsoAsync()
        {
            if (_epicContext.SupportsAsynchronous && AppState.GetHost() != null && AppState.WorkFlowHandler != null)
            {
                _logger.Trace("ReInitiateSsoAsync authenticating");
                AppState.WorkFlowHandler?.Authenticate();
            }
            else
            {
                _logger.Trace("ReInitiateSsoAsync securing to initiate sso");
                await _hubHandler.SecureAsync();
            }
        }

        /// <summary>
        /// When an invalid user id is configured, a user name equal to it ignoring case is
        /// rejected. With none configured, every user passes.
        /// </summary>
        private static bool IsValidUser(string userName)
        {
            if (!string.IsNullOrEmpty(AppState.InvalidEpicUserId))
            {
                return AppState.InvalidEpicUserId.ToLower() != userName.ToLower();
            }

            return true;
        }

        /// <summary>
        /// Each pass takes a reading, compares it with the stored state, applies the first matching
        /// transition (unknown baseline, unlock, lock, secure, log off, then an identity change
        /// while unlocked), stores the reading in each handled branch, and sleeps before the next
        /// pass.
        /// </summary>
        public static void WaitForStateChange()
        {
            _logger.Trace("WaitForStateChange entry");

            _statePollTaskRunning = true;

            var controller = WorkStationController.GetController();
            // With no controller, the loop is skipped and the running flag is cleared right away.
            if (controller != null)
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    bool statusUpdated = false;
                    WorkStationInfo winfo = default(WorkStationInfo);
                    if (AppState.LegacyVersion)
                    {
                        // Legacy mode takes a snapshot without an epoch, so _epoch and the
                        // re-authentication setting are never updated here.
                        winfo = controller.GetWorkStationLockState().state;
                    }
                    else
                    {
                        // Passes the last known epoch. For example, with _epoch 0 and a successful
                        // status carrying Epoch 7, the next call passes 7. A failed status leaves
                        // 0 in place, but its state is still compared below.
                        var status = controller.WaitForStatusChange(_epoch);
                        statusUpdated = status.success;
                        winfo = status.state;
                        if (statusUpdated)
                        {
                            _logger.Trace(string.Format("Updating epoch {0} to {1}", _epoch, winfo.Epoch));
                            _epoch = winfo.Epoch;
                        }
                        // Applied on every non-legacy pass, whether or not the status call
                        // succeeded.
                        LocalStateManager.GetInstance().UpdateReAuth(winfo.ReAuthUponTimeout);
                    }
                    WorkStationInfo curState = LocalStateManager.GetInstance()?.GetState() ?? default(WorkStationInfo);
                    // A change of state, or of user name, domain or DNS domain ignoring case,
                    // enters the transition chain below.
                    if (winfo.State != curState.State ||
                        winfo.UserName?.ToLower() != curState.UserName?.ToLower()
                        || winfo.Domain?.ToLower() != curState.Domain?.ToLower()
                        || winfo.DnsDomain?.ToLower() != curState.DnsDomain?.ToLower()
                        )
                    {
                        // Handle workstation state transitions for post and pre logon.
                        if (IsUnknown(curState.State))
                        {
                            // When the stored state is Unknown, the reading becomes the baseline
                            // and no hub action runs. For example, starting while locked stores
                            // Locked, and the next Unlocked reading then counts as an unlock.
                            LocalStateManager.GetInstance()?.UpdateState(winfo);
                        }
                        else if (
                            _HasBeenUnlocked(winfo.State, curState.State) && IsValidUser(winfo.UserName)
                            )
                        {
                            _logger.Info("WaitForStateChange workstation unlocked");
                            LogStates(winfo, curState);

                            // Clears a leftover logged-off or secured local marker so it does not
                            // outlive the unlock.
                            if (_IsLoggedOff() || _IsSecured())
                            {
                                LocalStateManager.GetInstance()?.SetLocalState(LocalStateManager.LocalStates.None);
                            }

                            // The event is signaled before the new state is stored and before any
                            // hub call is queued.
                            ErrorHandler.CatchError(SetUnlocked);

                            LocalStateManager.GetInstance()?.UpdateState(winfo);
                            // When the user is still logged in, sign-on is re-initiated; otherwise
                            // the hub is asked to log out with false.
                            if (EpicState.State == EpicStates.LoggedIn)
                            {
                                _logger.Trace("WaitForStateChanged securing to initiate sso");
                                if (_hubHandler != null)
                                {
                                    Task.Run(() => ReInitiateSsoAsync());
                                }
                            }
                            else
                            {
                                _logger.Trace("WaitForStateChanged logging out to initiate sso");
                                Task.Run(() => _hubHandler.LogoutAsync(false));
                            }
                        }
                        else if (_HasBeenLocked(winfo.State, curState.State))
                        {
                            _logger.Info("WaitForStateChange workstation locked");
                            LogStates(winfo, curState);
                            // SetLocked resets the event and records Locked, then SetUnlocked
                            // signals the event again. After this pair the event is signaled while
                            // LocalStateManager holds Locked; the secured and logged-off branches
                            // follow the same pattern.
                            ErrorHandler.CatchError(SetLocked);
                            ErrorHandler.CatchError(SetUnlocked);

                            if (EpicState.State == EpicStates.LoggedIn)
                            {
                                if (_hubHandler != null)
                                {
                                    _logger.Trace("WaitForStateChanged securing");
                                    Task.Run(() => ReInitiateSsoAsync());
                                }
                            }
                            else
                            {
                                _logger.Trace("WaitForStateChanged logging out");
                                Task.Run(() => _hubHandler.LogoutAsync(false));
                            }

                            // The stored state is updated after the hub call is queued, not after
                            // it finishes.
                            LocalStateManager.GetInstance()?.UpdateState(winfo);
                        }
                        else if (_HasBeenSecured(winfo.State, curState.State))
                        {
                            _logger.Info("WaitForStateChange workstation secured");
                            LogStates(winfo, curState);
                            ErrorHandler.CatchError(SetLocked);
                            ErrorHandler.CatchError(SetUnlocked);

                            // Here, SecureAsync is called directly instead of through
                            // ReInitiateSsoAsync, and nothing happens when the user is not logged
                            // in.
                            if (EpicState.State == EpicStates.LoggedIn)
                            {
                                _logger.Trace("WaitForStateChanged securing");
                                Task.Run(() => _hubHandler.SecureAsync());
                            }

                            LocalStateManager.GetInstance()?.UpdateState(winfo);
                        }
                        else if (_HasBeenLoggedOff(winfo.State, curState.State))
                        {
                            _logger.Info("WaitForStateChange workstation logged off");
                            LogStates(winfo, curState);
                            ErrorHandler.CatchError(SetLoggedOff);
                            ErrorHandler.CatchError(SetUnlocked);
                            // Logout with true is requested whatever the login state, and the
                            // local state is marked WorkStationLoggedOff before the reading is
                            // stored.
                            Task.Run(() => _hubHandler.LogoutAsync(true));

                            LocalStateManager.GetInstance()?.SetLocalState(LocalStateManager.LocalStates.WorkStationLoggedOff);
                            LocalStateManager.GetInstance()?.UpdateState(winfo);
                        }
                        else if (_DetectUserAndStateChange(winfo) && IsValidUser(winfo.UserName))
                        {
                            _logger.Info("WaitForStateChange workstation unlocked with username/domain change");
                            LogStates(winfo, curState);
                            ErrorHandler.CatchError(SetUnlocked);
                            // DoNothing limits this branch to signaling the event and storing the
                            // reading. LogOut always logs out. Any other action re-initiates
                            // sign-on when logged in and logs out otherwise.
                            if (_hubHandler != null && winfo.SessionEndAction != SessionEndBehavior.DoNothing)
                            {
                                if (winfo.SessionEndAction == SessionEndBehavior.LogOut)
                                {
                                    Task.Run(() => _hubHandler.LogoutAsync(true));
                                }
                                else
                                {
                                    Task.Run(() => EpicState.State == EpicStates.LoggedIn ? ReInitiateSsoAsync() : _hubHandler.LogoutAsync(true));
                                }
                            }

                            LocalStateManager.GetInstance()?.UpdateState(winfo);
                        }
                    }
                    else if (_DetectUserChange(winfo) && IsValidUser(winfo.UserName))
                    {
                        _logger.Info("WaitForStateChanged forced logout to initiate sso");
                        LogStates(winfo, curState);
                        ErrorHandler.CatchError(SetUnlocked);
                        if (_hubHandler != null)
                        {
                            if (winfo.SessionEndAction == SessionEndBehavior.LogOut)
                            {
                                Task.Run(() => _hubHandler.LogoutAsync(true));
                            }
                            else
                            {
                                Task.Run(() => EpicState.State == EpicStates.LoggedIn ? ReInitiateSsoAsync() : _hubHandler.LogoutAsync(true));
                            }
                        }
                        LocalStateManager.GetInstance()?.UpdateState(winfo);
                    }
                    else
                    {
                        // The stored state is not updated here, so the same difference is
                        // evaluated again on the next pass.
                        _logger.Trace("WaitForStateChanged in unhandled case");
                    }
                    // The delay uses the cancellation token, so Terminate ends the wait early; the
                    // cancelled delay throws inside Run, and CatchError lets the loop end normally.
                    var delay = AppState.LegacyVersion ? 5000 : 1000;
                    // Legacy mode sleeps 5000 ms between readings. Otherwise the loop sleeps 1000
                    // ms after each WaitForStatusChange returns.
                    ErrorHandler.CatchError(() => ContextHelper.JoinableTaskFactory.Run(async () =>
                    {
                        await Task.Delay(delay, _cancellationTokenSource.Token);
                    }));
                }
            }
            _logger.Trace("WaitForStateChanged exit");

            // Cleared both after cancellation and when no controller was found, so
            // IsStatePollTaskRunning then reports false.
            _statePollTaskRunning = false;
        }

        public static void SetUnlocked()
        {
            // Signals the shared event. Does nothing when no event handle was obtained.
            _appUnlockEvent?.Set();
        }

        private static void SystemEvents_SessionSwitch(object sender, EventArgs e)
        {
            // Only RemoteDisconnect and RemoteConnect lead to action. Every other reason is only
            // logged.
            SessionSwitchEventArgs args = e as SessionSwitchEventArgs;
            _logger.Info(string.Format("SystemEvents_SessionSwitch: reason:{0}", args.Reason));
            // Fallback used when no LocalStateManager instance exists, which makes
            // SessionEndAction None so the remote branches still run.
            WorkStationInfo curState = new WorkStationInfo(WorkStationLockStates.Unknown, SessionEndBehavior.None, "", "", "", "",
                                                        false, 0, WorkStationInfoVersion.Default, false);
            curState = LocalStateManager.GetInstance()?.GetState() ?? curState;
            if (args.Reason == SessionSwitchReason.RemoteDisconnect)
            {
                // Ignore disconnect logic if user explictly set this to ignore
                if (curState.SessionEndAction != SessionEndBehavior.DoNothing)
                {
                    // Clearing the stored user name means a later reading carrying a user name no
                    // longer matches, so the polling loop sees a change.
                    curState.UserName = string.Empty;
                    LocalStateManager.GetInstance()?.UpdateState(curState);
                    ErrorHandler.CatchError(SetLocked);
                    if (_hubHandler != null)
                    {
                        // Blocks this handler until re-initiation finishes, so the controller is
                        // set to Secured only afterwards.
                        ErrorHandler.CatchError(() => Task.Run(() => ReInitiateSsoAsync()).GetAwaiter().GetResult());
                    }
                    WorkStationController.GetController()?.SetWorkStationLockState(WorkStationLockStates.Secured);
                }
            }
            else if (args.Reason == SessionSwitchReason.RemoteConnect)
            {
                // On reconnect, only the event is signaled, unless the stored action is DoNothing.
                if (curState.SessionEndAction != SessionEndBehavior.DoNothing)
                {
                    ErrorHandler.CatchError(SetUnlocked);
                }                
            }
        }

        /// <summary>
        /// Marks the local state Terminated and reports Unlocked to the controller, in that order.
        /// </summary>
        private static void UpdateStates()
        {
            LocalStateManager.GetInstance()?.SetLocalState(LocalStateManager.LocalStates.Terminated);
            WorkStationController.GetController()?.SetWorkStationLockState(WorkStationLockStates.Unlocked);
        }

        private static async Task TerminateAsync()
        {
            // Cancels first, so the polling loop and any delay using the token stop before the
            // config is loaded.
            _cancellationTokenSource.Cancel();
            var model = ConfigHelper.LoadConfig();
            // When local config file is available, then set states right away, otherwis wait for some timme
            // for the metrics to be sent out.
            if (!ConfigHelper.IsLocalMiberenConfigAvailable(model))
            {
                await Task.Delay(5000);
            }
            // Runs after the optional 5000 ms wait, or immediately when the local config is
            // available.
            UpdateStates();
        }

        public static void Terminate()
        {
            // Blocks the caller until TerminateAsync completes, which can take about 5 seconds
            // when the local config is missing.
            ContextHelper.JoinableTaskFactory.Run(async () =>
            {
                await TerminateAsync();
            });
        }

        /// <summary>
        /// Also false before WaitForStateChange has first run.
        /// </summary>
        public static bool IsStatePollTaskRunning() => _statePollTaskRunning;
    }
}
