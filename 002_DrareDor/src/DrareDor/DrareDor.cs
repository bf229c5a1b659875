/*
 * Implements a COM-visible authentication plug-in through the host's IAuthenticationNET and
 * IAuthenticationNETLoginResult interfaces, and routes each requested action to WorkFlowHandlers.
 * Initialize builds the shared EpicContext and ReceiverHelper, so it must run before
 * PerformAction, StopAction and LoginResult, which all dereference them. PerformAction fills the
 * context from the requested keys, picks the search, direct or passive-login workflow, and reports
 * latency and outcome to telemetry. LoginResult turns the host's verdict into lock-state and
 * notification calls and can post a login transaction to the configured server. Logging,
 * configuration and an assembly resolver for libraries kept beside the DLL are set up once, when
 * the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Epic.Core.Authentication.AuthenticationCommon;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.DataModels;
using ApiRequest = MibeRen.Epic.Shared.ApiRequest;
using NLog;
using DrareDor.SubSpace;
using DrareDor.LogonContext;
using DrareDor.Classes;
using SmartAssembly.ReportException;

namespace DrareDor
{
    /// <summary>
    /// The fixed ProgId and class GUID are how COM finds this class, so changing either breaks
    /// existing registrations.
    /// </summary>
    [ComVisible(true)]
    [ProgId("DrareDor.Epic")]
    [Guid("4AC58CCE-E046-4D06-A079-700DB8C2E778")]
    public class Receiver : Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNET, Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNETLoginResult
    {
        /// <summary>
        /// Created in Initialize and released in Destroy; it supplies telemetry and the
        /// SdkEventType that decides success for direct actions, hence the null-conditional calls
        /// wherever it may already be gone.
        /// </summary>
        private ReceiverHelper receiverHelper;
        /// <summary>
        /// Built in Initialize from the host's context keys, then updated on every PerformAction;
        /// StopAction swaps its CancellationTokenSource so later actions start uncancelled.
        /// </summary>
        private EpicContext EpicContext;
        /// <summary>
        /// Static field initializers run in textual order, so this one runs InitLogging first and
        /// that also assigns _configModel; giving _configModel an initializer of its own would
        /// overwrite the loaded configuration.
        /// </summary>
        private static readonly Logger _logger = InitLogging();
        private static ConfigModel _configModel;

        /// <summary>
        /// Replaced on each accepted PerformAction; StopAction and LoginResult read it to decide
        /// whether RFID monitoring or the lock path applies.
        /// </summary>
        private WorkFlowHandlers _workflowHandlers = null;

        /// <summary>
        /// COM creation needs a public parameterless constructor; all setup happens in Initialize.
        /// </summary>
        public Receiver() {
        }

        /// <summary>
        /// Resolves the folder holding this assembly, hooks the resolver so the listed libraries
        /// load from that folder, loads configuration, then configures NLog from the NLog.config
        /// file in the same folder.
        /// </summary>
        private static Logger InitLogging() {
            string gacLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveHandler);

            _configModel = MibeRen.Epic.Shared.ConfigHelper.LoadConfig();

            // With config exceptions off, a broken NLog.config does not throw out of the static
            // initializer and leave the class unusable.
            NLog.LogManager.ThrowConfigExceptions = false;
            NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration($"{gacLocation}\\NLog.config");
            var loggingConfiguration = NLog.LogManager.Configuration;
            NLog.Targets.FileTarget fileTarget = loggingConfiguration.FindTargetByName("logfile") as NLog.Targets.FileTarget;

            // EnableDiagnostics true gives Trace level, false gives Info, via GetLogLevel.
            LoggingHelper.ReconfigureLoggers(GetLogLevel(_configModel.EnableDiagnostics));

            return NLog.LogManager.GetLogger("epcrcvr"); // epic receiver
        }

        /// <summary>
        /// Called on every Initialize, so each call replaces the shared JoinableTaskContext; any
        /// failure is swallowed so initialization continues without it.
        /// </summary>
        public static void InitializeJoinableContext()
        {
            try
            {
                ContextHelper.JoinableTaskContext = new Microsoft.VisualStudio.Threading.JoinableTaskContext();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds text such as "DrareDor version 1.2.3" from Major.Minor.Build, dropping the
        /// revision; the second delegate passed to CatchError returns an empty string.
        /// </summary>
        private static string GetVersion() {
            return ErrorHandler.CatchError<string>(() => {
                Assembly assembly = Assembly.GetExecutingAssembly();
                AssemblyName assemblyName = assembly.GetName();
                return assemblyName.Name + " version " + assemblyName.Version.Major + "." + assemblyName.Version.Minor + "." + assemblyName.Version.Build;
            }, () => { return string.Empty; });
        }

        private static String GetEpicVersion() {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            return assemblyName.Version.ToString();
        }

        /// <summary>
        /// Undoes Initialize: removes both exception handlers, stops the helper before disposing
        /// it, then nulls it; every exception is swallowed so teardown never fails back to the
        /// host.
        /// </summary>
        void Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNET.Destroy() {
            try
            {
                _logger.Info("Destroy");
                AppDomain.CurrentDomain.UnhandledException -= EpicReceiverUnhandledException;
                System.Windows.Forms.Application.ThreadException -= EpicReceiverThreadException;
                receiverHelper?.Stop();
                receiverHelper?.Dispose();
                receiverHelper = null;
            }
            catch (Exception) { }
        }

        private static LogLevel GetLogLevel(Boolean enable) {
            return enable ? LogLevel.Trace : LogLevel.Info;
        }

        /// <summary>
        /// persistent is set true before anything can fail; on an exception the method logs, writes
        /// the event log and returns false with errorMessage still empty.
        /// </summary>
        bool Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNET.Initialize(Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationHostNET authHostReference, Dictionary<string, string> contextInfo, out string errorMessage, out bool persistent) {
            persistent = true;
            errorMessage = "";

            try {
                WriteToEventLog("Initialize");

                InitializeJoinableContext();

                // CLIENTNAME and USERDNSDOMAIN come from the environment and are passed as null
                // when unset.
                AppState.Initialize(Environment.UserName, Environment.UserDomainName, Environment.GetEnvironmentVariable("CLIENTNAME"), Environment.GetEnvironmentVariable("USERDNSDOMAIN"));
                
                receiverHelper = new ReceiverHelper();
                _logger.Info("Initialize: version:" + GetVersion() + " client:" + Environment.GetEnvironmentVariable("CLIENTNAME") + " user:" + Environment.UserName + " domain:" + Environment.UserDomainName + " traceId:" + AppState.TraceId + " server:" + Environment.MachineName);
                WriteToEventLog("Initialize: version:" + GetVersion() + " client:" + Environment.GetEnvironmentVariable("CLIENTNAME") + " user:" + Environment.UserName + " domain:" + Environment.UserDomainName);

                _logger.Info($"LogLevel:{_configModel.EnableDiagnostics}");

                // The parsed context is kept, and the host reference is attached so workflows can
                // call back into the host.
                EpicContext = new EpicContext().ParseContext(contextInfo);
                EpicContext.AuthenticationHost = authHostReference;

                // The HTTP timeout comes from the configuration loaded during static setup.
                HttpHandler.SetTimeout(_configModel.Timeout);

                // These subscriptions are removed in Destroy; they stay active until then.
                AppDomain.CurrentDomain.UnhandledException += EpicReceiverUnhandledException;
                System.Windows.Forms.Application.ThreadException += EpicReceiverThreadException;

                _logger.Info(ReceiverHelper.DictionaryToString(contextInfo));
                WriteToEventLog(ReceiverHelper.DictionaryToString(contextInfo));
            }
            catch (Exception ex) { 
                // Logging sits in its own try so a logging failure still lets the event-log entry
                // and the false return happen.
                try {
                    _logger?.Error(ex, "Initialize");
                }
                catch (Exception) { }
                EventLog.WriteEntry("DrareDor", ex.ToString());
                return false; 
            }
            return true; // true signals operation succeeded, false signals operation failed
        }

        /// <summary>
        /// True when the key is missing or its value is null or empty: {"SAMLToken": ""} gives
        /// true, {"SAMLToken": "abc"} gives false.
        /// </summary>
        private static Boolean TokenNotPresent(Dictionary<string, string> response) {
            if (!response.ContainsKey("SAMLToken") || 
                (response.ContainsKey("SAMLToken") && string.IsNullOrEmpty(response["SAMLToken"]))) {
                return true;
            }
            return false;
        }

        Dictionary<string, string> Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNET.PerformAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, out bool failed, out string errorMessage) {
            _logger.Trace("draredor starts here");
            string message = $"PerformAction authObject: {authObject}, action: {action}, requestedInfo: {ReceiverHelper.DictionaryToString(requestedInfo)}";
            _logger.Info( message );
            WriteToEventLog(message);
            // Start time for the latency reported in the finally block.
            var before = DateTime.UtcNow;

            errorMessage = "";
            failed = false;
            Dictionary<string, string> response = new Dictionary<string, string>();

            // Only NursingRover is handled; anything else returns failed with an empty message and
            // response, and because this is before the try no telemetry is recorded.
            if (authObject != AuthenticationObject.NursingRover) {
                failed = true;
                errorMessage = "";
                return response;
            }

            // A fresh handler set is bound to the current context and helper for each accepted
            // call.
            _workflowHandlers = new WorkFlowHandlers(EpicContext, receiverHelper);

            try {
                EpicContext.AuthenticationObject = authObject;
                EpicContext.AuthenticationAction = action;
                // Object and action are stored before the requested keys are parsed, so the parse
                // sees the current action.
                EpicContext.ParseRequestedInfo(requestedInfo);

                // A pharmacy flow with no audience gets a fixed audience value, so the
                // direct-action branch below still adds a SAML token.
                if (string.IsNullOrEmpty(EpicContext.SAMLAudience) && EpicContext.PharmacyFlowContext()) {
                    EpicContext.SAMLAudience = "http://dummy_willow";
                }

                _logger.Info($"Topic:{EpicContext.HubTopic} Url:{EpicContext.HubUrl}");
                WriteToEventLog($"Topic:{EpicContext.HubTopic} Url:{EpicContext.HubUrl}");

                // Configuration is reloaded from disk on each call and handed to the subspace
                // handler; the static _configModel is not used here.
                ConfigModel configModel = ConfigHelper.LoadConfig();
                // Search starts the subspace handler and returns the handler's result at once; the
                // finally block still records telemetry for it.
                if (action == AuthenticationAction.Search) {
                    SubspaceHelper.StartSubspaceHandler(EpicContext, configModel);
                    return _workflowHandlers.HandleSearchAction(ref failed, ref errorMessage);
                }
                else if (action == AuthenticationAction.DirectAction) {

                    response = _workflowHandlers.HandleDirectAction(ref failed, ref errorMessage);
                    // The handler's own failed value is replaced: success depends only on the
                    // helper reporting SdkEventType.Success.
                    failed = !(receiverHelper.SdkEventType == SdkEventType.Success);
                    string machineName = Environment.GetEnvironmentVariable("CLIENTNAME");

                    // Adding saml token into response for epic flowboard flow
                    if (!string.IsNullOrEmpty(EpicContext.SAMLAudience) && TokenNotPresent(response)) {
                        (string id, string assertion) = LogonContextHelper.AuthenticateLocal(EpicContext.UserId, EpicContext.SAMLAudience, machineName);
                        // The token is added only when an audience is set and the handler did not
                        // return a non-empty SAMLToken; the returned assertion is Base64, decoded
                        // here to UTF-8 XML text before storing.
                        response["ID"] = id;
                        var bytes = Convert.FromBase64String(assertion);
                        var samlToken = System.Text.Encoding.UTF8.GetString(bytes);
                        response["SAMLToken"] = samlToken;
                        _logger.Trace($"PerformAction saml token length:{samlToken.Length}");
                        
                        _logger.Trace($"failed:{failed} error:{errorMessage} response keys:{string.Join(",", response.Keys)}");
                        WriteToEventLog($"failed:{failed} error:{errorMessage}");
                    }
                    return response;
                }
                else if (action == AuthenticationAction.PassiveLogin) {
                    // The passive-login tuple is copied into the out values and the response, then
                    // control falls through to the final return after the finally block.
                    _logger.Trace("Calling HandleNarratorFlowContext");
                    EventLog.WriteEntry("DrareDor", "Calling HandleNarratorFlowContext");
                    (bool f, string e, Dictionary<string, string> r) = _workflowHandlers.HandlePassiveAction();
                    failed = f;
                    errorMessage = e;
                    response = r;
                    _logger.Trace("Called HandleNarratorFlowContext");

                    message = $"HandleNarratorFlowContext returned failed:{failed} error:{errorMessage}";
                    EventLog.WriteEntry("DrareDor", message);
                }
                else {
                    // Any other action fails, and the message names the context value from
                    // EpicContext.
                    failed = true;
                    errorMessage = "Unknown Authentication Context " + EpicContext.Context + ".";
                    return response;
                }
            }
            catch (Exception ex) {
                // The catch has its own try so a failure while tracking or formatting is logged
                // but never escapes to the host; the response keeps whatever was assigned before
                // the exception.
                try {
                    _logger.Warn(ex);
                    receiverHelper?.TrackException(ex, "PerformAction", Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Error);
                    failed = true;
                    // The error text is built from the SystemError code and the exception message.
                    errorMessage = ReceiverHelper.FormatErrorMessage(AuthErrorCodes.SystemError, ex.Message);
                    LogTransaction(authObject, action, requestedInfo, failed, errorMessage, ex);
                }
                catch (Exception ex2) {
                    _logger.Error(ex2, "PerformAction Exception in catch");
                }
            }
            finally {
                try {
                    // Runs for every exit inside the try, including the early returns, so each
                    // accepted call reports latency and success as !failed.
                    var latency = (DateTime.UtcNow - before);

                    Dictionary<string, string> properties = new Dictionary<string, string> {
                        { "failed", failed.ToString() }
                    };
                    receiverHelper?.TrackRequest(latency, !failed);
                    receiverHelper?.TrackTrace(errorMessage, Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information, properties);
                }
                catch (Exception ex) {
                    _logger.Error(ex, "PerformAction Exception in finally");
                }
                _logger.Trace("draredor exit here");
            }

            return response;
        }

        /// <summary>
        /// Writes one trace line with the error text's bell characters replaced by '-'; with no
        /// inner exception the inner part is just a newline, and logging failures are swallowed.
        /// </summary>
        private static void LogTransaction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, bool failed, string errorMessage, Exception ex) {
            try {
                string logMessage = $"userType:{authObject}, action: {action}, requestedInfo: {ReceiverHelper.DictionaryToString(requestedInfo)}";
                string exceptionMessage = string.Empty;
                if (ex != null) exceptionMessage = ex.Message + "\n" + ex.StackTrace + "\n " + (ex.InnerException?.Message + "\n" + ex.InnerException?.StackTrace);
                _logger.Trace($"{logMessage}, failed:{failed}, errorMessage: {errorMessage.Replace('\a', '-')}, exception: {exceptionMessage} ");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the same key list whatever the inputs: every key is RequiredMayBeEditable except
        /// Context, which is Optional.
        /// </summary>
        bool Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNET.PrepareAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> contextInfo, out Dictionary<string, AuthDataRequirement> neededInfo, out string errorMessage) {

            WriteToEventLog("PrepareAction");
            neededInfo = new Dictionary<string, AuthDataRequirement>();

            neededInfo.Add("UserID", AuthDataRequirement.RequiredMayBeEditable);
            neededInfo.Add("UserIDEditable", AuthDataRequirement.RequiredMayBeEditable);
            neededInfo.Add("SAMLAudience", AuthDataRequirement.RequiredMayBeEditable);
            neededInfo.Add("ParentWindowHandle", AuthDataRequirement.RequiredMayBeEditable);
            neededInfo.Add("Context", AuthDataRequirement.Optional);
            neededInfo.Add("HubUrl", AuthDataRequirement.RequiredMayBeEditable);
            neededInfo.Add("HubTopic", AuthDataRequirement.RequiredMayBeEditable);
            neededInfo.Add("SlingshotMode", AuthDataRequirement.RequiredMayBeEditable);
            errorMessage = "";
            return true; // true signals operation succeeded, false signals operation failed
        }

        /// <summary>
        /// Does nothing when no workstation controller exists.
        /// </summary>
        private static void CancelRfidMonitoring() {
            WorkStationController.GetController()?.CancelRfidMonitoring();
        }

        /// <summary>
        /// Undoes the current action: a search clears the host from AppState, and a passive login
        /// cancels RFID monitoring only if a workflow was started.
        /// </summary>
        void Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNET.StopAction() {
            _logger.Info("StopAction");
            WriteToEventLog("StopAction");
            if (EpicContext.AuthenticationAction == AuthenticationAction.Search) {
                AppState.SetHost(null);
            }

            if (_workflowHandlers != null && EpicContext.AuthenticationAction == AuthenticationAction.PassiveLogin) {
                CancelRfidMonitoring();
            }

            // Work observing the current token stops before the context gets a new source.
            EpicContext.CancellationTokenSource.Cancel();
            // The plug-in stays loaded, so the next action gets a token of its own.
            EpicContext.CancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Empty string when there is no state manager instance or it returns no domain.
        /// </summary>
        private static string GetDomain() {
            return LocalStateManager.GetInstance()?.GetDomain() ?? string.Empty;
        }

        /// <summary>
        /// False when there is no controller, which lets LoginResult treat the channel as
        /// unavailable.
        /// </summary>
        private static bool IsChannelAvailable() {
            return WorkStationController.GetController()?.IsCommSuccess() ?? false;
        }

        /// <summary>
        /// Records local auth state, clears the AppState workflow handler, then branches on the
        /// host's result and code, and may post a transaction in the background.
        /// </summary>
        void Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNETLoginResult.LoginResult(bool Result, int ResultCode, out bool TryAgain) {
            TryAgain = false; // always false
            WriteToEventLog($"LoginResult Result: {Result}, ResultCode: {ResultCode}");
            _logger.Info($"LoginResult Result: {Result}, ResultCode: {ResultCode} ");

            LocalStateManager.GetInstance()?.SetLocalState(Result ? LocalStateManager.LocalStates.AuthValidated : LocalStateManager.LocalStates.AuthNotValidated);

            var status = false;
            AppState.SetWorkFlowHandler(null);
            // Code 1 with failure locks only when handlers exist and AuthFailed is false; with no
            // handlers, null == false is false and nothing is locked.
            if (ResultCode == 1 && !Result) {
                if (_workflowHandlers?.AuthFailed == false) {
                    LocalStateManager.GetInstance()?.SetWorkStationLockState(WorkStationLockStates.Locked);
                    _logger.Trace("Setting invalid user to " + EpicContext.UserId);
                    // The rejected user id is remembered here and cleared on a later successful
                    // login.
                    AppState.InvalidEpicUserId = EpicContext.UserId;
                    // Legacy versions set the lock state directly; newer ones are told the result
                    // and code instead.
                    if (AppState.LegacyVersion) {
                        LogonContextHelper.SetWorkstationLockState(WorkStationLockStates.Locked);
                    }
                    else {
                        LogonContextHelper.NotifyLoginResult(Result, ResultCode);
                    }
                }
            }
            else if (!Result) {
                // Other failures notify only newer versions; legacy versions get no call.
                if (!AppState.LegacyVersion) {
                    LogonContextHelper.NotifyLoginResult(Result, ResultCode);
                }
            }
            else if (Result) {
               // A success marks the process-wide EpicState as logged in and stamps the time.
               _logger.Trace($"LoginResult Setting logged in");
               EpicState.SetState(EpicStates.LoggedIn);
                EpicState.SetLoggedIn();

                _logger.Trace("Clearing invalid user...");
                AppState.InvalidEpicUserId = string.Empty;
                if (AppState.LegacyVersion) {
                    LogonContextHelper.SetWorkstationLockState(WorkStationLockStates.Unlocked);
                } else {
                    LogonContextHelper.NotifyLoginResult(Result, ResultCode);
                }
                // status is true only on this success branch and is what the posted transaction
                // reports.
                status = true;
            }

            // A transaction is posted only when an assertion exists, the channel is down or the
            // version is legacy, and the session is in Citrix; Task.Run does not wait, and
            // failures are caught inside LogTransactionAsync.
            if (!string.IsNullOrEmpty(AppState.SAMLAssertion) && (!IsChannelAvailable() || AppState.LegacyVersion)) {
                if (WorkStationController.IsInCitrix()) {
                    Task.Run(() =>
                        LogTransactionAsync(Environment.GetEnvironmentVariable("CLIENTNAME"), EpicContext.UserId, GetDomain(), status, ResultCode));
                }
            }
            
            // The result and code are sent as strings, for example "False" and "1".
            receiverHelper?.TelemetryClient?.TrackEvent("LoginResult", new Dictionary<string, string> { { "result", Result.ToString() }, { "resultCode", ResultCode.ToString() } });
            _logger.Trace("LoginResult exit");
        }

        /// <summary>
        /// Builds a single-transaction login record from AppState.ConfigModel and posts it to
        /// ServerUrl followed by "/AddTransaction".
        /// </summary>
        private async Task LogTransactionAsync(String machineName, String userName, string domain, Boolean status, Int32 resultCode) {
            try {
                var configModel = AppState.ConfigModel;
                string endpoint = configModel.ServerUrl + "/AddTransaction";

                // The default token cannot be cancelled, so the request ends only by completing,
                // failing or timing out.
                System.Threading.CancellationToken token;
                // ReSharper disable once RedundantAssignment
                token = default;

                DeviceInfoes deviceInfo = DataModels.MakeDeviceInfo(machineName, domain);
                var version = GetEpicVersion();
                // An empty or null user name is sent as "0".
                var userId = String.IsNullOrEmpty(userName) ? "0" : userName;

                // EventStatus follows status, and the host's code is kept in Error, for example
                // "EPIC Response Code:1".
                var data = new TransactionData {
                    ApplicationVersion = version,
                    DeviceId = machineName,
                    EventStatus = status ? AuthEventStatus.Success : AuthEventStatus.Failure,
                    EventType = AuthEventType.EpicWorkstationLogin,
                    SrcInProcess = "EPIC",
                    Time = DateTime.UtcNow,
                    Error = $"EPIC Response Code:{resultCode}"
                };

                var apiRequest = new ApiRequest {
                    ApplicationKey = configModel.ApplicationId,
                    SecretKey = configModel.ApplicationKey,
                    BuildVersion = version,
                    SourceApplication = "EPIC",
                    CorrelationId = AppState.TraceId,
                    DeviceInfo = deviceInfo,
                    DomainName = domain,
                    EventType = AuthEventType.EpicWorkstationLogin,
                    SrcVersion = version,
                    Transactions = new List<TransactionData>(1) { data },
                    Username = userId,
                    UTCRecordDate = DateTime.UtcNow,
                    UTCUpdatedDate = DateTime.UtcNow
                };
                // A response code other than 1 is only traced, and any exception is logged as a
                // warning; neither reaches the caller.
                CommonApiResponse response = await HttpHandler.PerformHttpRequestAsync<ApiRequest, CommonApiResponse>(apiRequest, endpoint, configModel.ApplicationId, configModel.ApplicationKey, AppState.TraceId, configModel.ServerUrl, token);
                if (response.ResponseCode != 1) {
                    _logger.Trace($"LogTransactionAsync response code:{response.ResponseCode} subcode:{response.ResponseSubcode} text:{response.ResponseText}");
                }
            }
            catch (Exception ex) {
                _logger.Warn(ex, "Excetion in LogTransactionAsync");
            }
        }

        /// <summary>
        /// Errors that occur on the UI thread will not call EpicReceiverUnhandledException.
        /// Instead system exception catches and possibly logs and attempts to display the error dialog.
        /// This error handler is needed to call ExceptionReporting.Report so the exception will
        /// be reported and an option to email support will be available.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EpicReceiverThreadException(object sender, ThreadExceptionEventArgs e) {
            // Logs, tracks as Critical, then passes the exception to ExceptionReporting.Report.
            _logger.Warn(e.Exception);
            receiverHelper?.TrackException(e.Exception, "EpicReceiverThreadException", Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Critical);
            ExceptionReporting.Report(e.Exception);
        }

        /// <summary>
        /// Errors that occur outside of the UI thread will be caught by EpicReceiverUnhandledException.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EpicReceiverUnhandledException(object sender, UnhandledExceptionEventArgs e) {

            // ExceptionObject need not be an Exception, so ex can be null here and is still logged
            // and tracked.
            Exception ex = e.ExceptionObject as Exception;
            _logger.Warn(ex);
            receiverHelper?.TrackException(ex, "EpicReceiverUnhandledException", Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Critical);
        }

        private static Assembly AssemblyResolveHandler(object source, ResolveEventArgs e) {
            try {
                string gacLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (e.Name.Contains("System.Runtime.CompilerServices.Unsafe")) {
                    return Assembly.LoadFile($"{gacLocation}\\System.Runtime.CompilerServices.Unsafe.dll");
                }
                else if (e.Name.Contains("NLog")) {
                    return Assembly.LoadFile($"{gacLocation}\\NLog.dll");
                }
                else if (e.Name.Contains("System.Text.Json")) {
                    return Assembly.LoadFile($"{gacLocation}\\System.Text.Json.dll");
                }
                else if (e.Name.Contains("System.Threading.Tasks.Extensions")) {
                    return Assembly.LoadFile($"{gacLocation}\\System.Threading.Tasks.Extensions.dll");
                }
                else if (e.Name.Contains("System.Memory")) {
                    return Assembly.LoadFile($"{gacLocation}\\System.Memory.dll");
                }
                else if (e.Name.Contains("System.Text.Encodings.Web")) {
                    return Assembly.LoadFile($"{gacLocation}\\System.Text.Encodings.Web.dll");
                }
                else if (e.Name.Contains("Microsoft.Bcl.AsyncInterfaces")) {
                    return Assembly.LoadFile($"{gacLocation}\\Microsoft.Bcl.AsyncInterfaces.dll");
                }
                
            }
            catch (Exception ex) {
                _logger.Warn(ex, "Exception in AssemblyResolveHandler");
            }
            return null;
        }

        /// <summary>
        /// Every entry uses the event source "DrareDor".
        /// </summary>
        private static void WriteToEventLog(String msg) {
            EventLog.WriteEntry("DrareDor", msg);
        }
    }

    /// <summary>
    /// Process-wide login state shared by all receivers in the process.
    /// </summary>
    internal static class EpicState
    {
        /// <summary>
        /// Starts as NotLoggedIn; LoginResult sets LoggedIn on success and nothing here resets it.
        /// </summary>
        public static EpicStates State = EpicStates.NotLoggedIn;
        /// <summary>
        /// DateTime.MinValue means no successful login has been recorded.
        /// </summary>
        public static DateTime LoginTimestamp { get; set; } = DateTime.MinValue;
        
        public static void SetState(EpicStates state) {
            State = state;
        }

        public static void SetLoggedIn() {
            LoginTimestamp = DateTime.UtcNow;
        }
    }
}
