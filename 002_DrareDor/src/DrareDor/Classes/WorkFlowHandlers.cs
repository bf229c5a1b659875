/*
 * Runs sign-in workflows for an authentication host: direct (Request) authentication, passive
 * badge-driven authentication, and search with optional deferred completion. Each path gets a user
 * ID and a base64 token from the SDK response, a badge read or a second-factor call. Each then
 * passes them through HandleAuthenticationResponse, which builds the "ID"/"SAMLToken" dictionary,
 * settles the failure flag and queues a log entry. receiverHelper.SdkResponse carries the outcome
 * between steps, and EpicContext.UserId is rewritten along the way. AppState keeps the raw token
 * and, for deferred searches, the host and this handler. Passive and deferred flows report through
 * AuthenticationHost.ActionComplete instead of returning, and a static flag limits the workstation
 * state refresh to the first search.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using Epic.Core.Authentication;
using AuthenticationCommon = Epic.Core.Authentication.AuthenticationCommon;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using NLog;
using System.Threading;
using DrareDor.LogonContext;
using DrareDor.SubSpace;
using Microsoft;
using Miberen.SDK;
using MibeRen.Epic.Shared;
using System.Security.Cryptography.X509Certificates;

namespace DrareDor.Classes
{
    class WorkFlowHandlers 
    {
        /// <summary>
        /// Static NLog logger named "wfhandlers", shared by every instance and by the static
        /// helpers below.
        /// </summary>
        private static ILogger _logger = LogManager.GetLogger("wfhandlers");
        /// <summary>
        /// Static, so it is shared by all instances for the life of the process: HandleSearchAction
        /// clears it after its first UpdateState call, and later searches by any instance skip that
        /// refresh.
        /// </summary>
        private static bool _initialCall = true;
        public WorkFlowHandlers(EpicContext epicContext, ReceiverHelper receiverHelper)
        {
            EpicContext = epicContext;
            this.receiverHelper = receiverHelper;
            // AuthFailed starts false and is set true only by HandleAuthenticationResponse, when a
            // non-Request action ends without a token; nothing here resets it.
            AuthFailed = false;
        }

        /// <summary>
        /// Shared context whose UserId is overwritten by several steps (SDK response, badge lookup,
        /// second factor), so its value depends on which step ran last.
        /// </summary>
        private EpicContext EpicContext { get; }
        private ReceiverHelper receiverHelper { get; }
        public bool AuthFailed { get; set; }

        /// <summary>
        /// With failed false, adds "ID" and, when samlToken is set, "SAMLToken" holding the
        /// base64-decoded UTF-8 text; with failed true, returns an empty dictionary. The flag can
        /// turn true here but never back to false. On every path it rebuilds errorMessage from
        /// receiverHelper and queues a transaction log.
        /// </summary>
        private (Dictionary<string, string> response, bool failed, string errorMessage) HandleAuthenticationResponse(bool failed, string samlToken)
        {
            Dictionary<string, string> response = new Dictionary<string, string>();
            string errorMessage = string.Empty;
            if (!failed)
            {
                try
                {
                    // Authenticate and the synchronous search do not set SdkResponse themselves,
                    // so it can still be null here; a blank Success stands in so the UserId read
                    // below has an object.
                    if (receiverHelper.SdkResponse == null)
                    {
                        receiverHelper.SdkResponse = new SdkEventArgs { EventType = SdkEventType.Success, Message = "" };
                    }

                    // An SDK-supplied user ID replaces the context one only when the host allows
                    // the ID to be edited.
                    if(EpicContext.UserIDEditable && !string.IsNullOrEmpty(receiverHelper.SdkResponse.UserId))
                    {
                        EpicContext.UserId = receiverHelper.SdkResponse.UserId;
                    }
                    response.Add("ID", EpicContext.UserId);
                    if (!string.IsNullOrEmpty(samlToken))
                    {
                        // Convert.FromBase64String throws FormatException on malformed input; the
                        // catch below then clears the response and reports "Internal Error".
                        byte[] tokenBytes = Convert.FromBase64String(samlToken);
                        string responseToken = System.Text.Encoding.UTF8.GetString(tokenBytes);
                        response.Add("SAMLToken", responseToken);
                    }
                    else
                    {
                        // different for request 
                        if(EpicContext.AuthenticationAction != AuthenticationCommon.AuthenticationAction.Request)
                        {
                            // A Request action may finish without a token; any other action treats
                            // the missing token as a failed authentication and swaps the SDK
                            // response for an error.
                            failed = true;
                            AuthFailed = true;
                            receiverHelper.SdkResponse = new SdkEventArgs { EventType = SdkEventType.Error, Message = "MibeRen authentication failed.\n" };
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = "invalid SAMLToken";
                    _logger.Error(ex, msg);
                    EventLog.WriteEntry("DrareDor", msg);
                    // Drops the "ID" entry already added, so a failed result carries no user ID.
                    response.Clear();
                    failed = true;
                    receiverHelper.SdkResponse = new SdkEventArgs { EventType = SdkEventType.Error, Message = "Internal Error" };
                }
            }

            // Runs whether or not the call failed, so the returned message always reflects the
            // helper's current response.
            errorMessage = receiverHelper.BuildErrorMessage();

            if (failed)
            {
                string traceMessage = $"PerformAction: failed:{failed}, errorMessage: {errorMessage}";
                _logger.Trace(traceMessage);
            }

            // Fire-and-forget: LogTransaction queues the write on the thread pool and returns at
            // once.
            LogTransaction(failed, errorMessage, ex: null);

            return (response, failed, errorMessage);
        }

        /// <summary>
        /// Checks the action and user ID and calls receiverHelper.InitUi only if nothing has failed
        /// so far. It then re-derives failed from the helper's event type instead of keeping the
        /// earlier checks' value, passes the SDK token through HandleAuthenticationResponse and
        /// appends "IsAuthenticated" and "Validated".
        /// </summary>
        public Dictionary<string, string> HandleDirectAction(ref bool failed, ref string errorMessage)
        {
            Dictionary<string, string> response = new Dictionary<string, string>();

            if (EpicContext.AuthenticationAction != AuthenticationCommon.AuthenticationAction.Request)
            {
                failed = true;
                receiverHelper.SdkResponse = new SdkEventArgs { EventType = SdkEventType.Fail, Message = "Only Direct Authentication supported for reauthentication context." };
            }

            if (string.IsNullOrEmpty(EpicContext.UserId) && !EpicContext.UserIDEditable)
            {
                failed = true;
                errorMessage = $"UserId missing";
            }

            // When the action check fails alone, this Error replaces the Fail response set above,
            // and its message is errorMessage as the caller passed it in.
            if (failed)
            {
                receiverHelper.SdkResponse = new SdkEventArgs { EventType = SdkEventType.Error, Message = errorMessage };
            }

            // A false return only swaps the response for a configuration error; failed is picked
            // up from the helper's event type on the next step.
            if (!failed && !receiverHelper.InitUi(EpicContext))
            {
                var message = "Configuration Missing.\nPlease contact Administrator";
                receiverHelper.SdkResponse = new SdkEventArgs { EventType = SdkEventType.Error, Message = message };
            }

            failed = (receiverHelper.SdkEventType != SdkEventType.Success);
            if(!string.IsNullOrEmpty(receiverHelper.SdkResponse.UserId))
            {
                EpicContext.UserId = receiverHelper.SdkResponse.UserId;
            }
            // The token is still base64 here; HandleAuthenticationResponse decodes its own copy
            // for the response.
            var samlToken = receiverHelper.SdkResponse.SAMLToken;
            (response, failed, errorMessage) = HandleAuthenticationResponse(failed, samlToken);

            // AppState keeps the raw, still encoded token, not the decoded text placed in the
            // response.
            AppState.SAMLAssertion = samlToken;

            response.Add("IsAuthenticated", failed ? "False" : "True");
            response.Add("Validated", failed ? "False " : "True");

            var msg = $"HandleDirectAction failed: {failed}, errorMessage: {errorMessage}, response: {LogResponse(response)}";
            _logger.Trace(msg);
            EventLog.WriteEntry("DrareDor", msg);

            return response;
        }

        /// <summary>
        /// Polls the workstation controller's reader every 100 ms until card data arrives, the
        /// token is cancelled or 180 seconds pass, so at most about 1800 polls. Returns (false, "")
        /// when no controller exists. A cancellation during the delay throws from Task.Delay and is
        /// caught below, so the last polled values are returned.
        /// </summary>
        private static (bool result, string cardData) GetRfidData(CancellationToken token)
        {
            bool result = false;
            string cardData = string.Empty;
            var wc = WorkStationController.GetController();
            if (wc != null)
            {
                var start = DateTime.UtcNow;
                wc.StartRfidMonitoring();
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        (result, cardData) = wc.GetRfidData();
                        if (!string.IsNullOrEmpty(cardData))
                        {
                            break;
                        }
                        var now = DateTime.UtcNow;

                        // Elapsed time is measured from the start of this call, so each call gets
                        // a fresh 180-second window.
                        if ((now - start).TotalSeconds > 180)
                        {
                            break;
                        }
                        // JoinableTaskFactory.Run blocks this thread for the 100 ms delay, which
                        // keeps the method synchronous.
                        ContextHelper.JoinableTaskFactory.Run(async () =>
                        {
                            await Task.Delay(100, token);
                        });
                    }
                }
                catch (Exception ex)
                {
                    var message = "Exception in GetRfidData " + ex.Message;
                    _logger.Warn(message);
                }
            }
            return (result, cardData);
        }

        /// <summary>
        /// Reads a badge, looks up its user, then tries the second factor with that user's username
        /// up to the configured retry count. It returns Success with the assertion from the first
        /// attempt that yields one. Any exception, cancellation included, returns the "Badge
        /// Authentication Failed." Fail result.
        /// </summary>
        private async Task<SdkEventArgs> CaptureRFIDAsync(CancellationTokenSource cancellationTokenSource)
        {
            EventLog.WriteEntry("DrareDor", "CaptureRFID - entry");
            var domain = LogonContextHelper.GetWorkStationState().domain;
            
            // Authentication workflow is as follows:
            // Read the badge
            // Authenticate the badge and take the identifier (API User ID)
            // Authenticate the User ID ass the first factor
            // Authenticate the Username as a second factor

            var api = new MiberenApi(EpicContext.UserId, EpicContext.SAMLAudience, domain);
            SdkEventArgs failureMessage = new SdkEventArgs { EventType = SdkEventType.Fail, Message = "Badge Authentication Failed." };
            try
            {
                EventLog.WriteEntry("DrareDor", "CaptureRFID - before GetRfidData");
                string cardData = string.Empty;
                bool result = false;
                // Ends only on cancellation or when GetRfidData reports result true; a badge whose
                // lookup or second factor fails while result is false leads to another read
                // instead of a return.
                while (!result && !cancellationTokenSource.IsCancellationRequested)
                {
                    (result, cardData) = GetRfidData(cancellationTokenSource.Token);
                    if (!string.IsNullOrEmpty(cardData))
                    {
                        var msg = "CaptureRFID got a badge read";
                        _logger.Trace(msg);
                        EventLog.WriteEntry("DrareDor", msg);

                        var resp = await api.GetUserDetailsByRFIDAsync(cardData);
                        // A response_code of 1 is the only value treated as a found user.
                        if (resp.response_code == 1)
                        {
                            // this is the user id in the MibeRen DB, needs to be used for second factor
                            if (!string.IsNullOrEmpty(resp.Id))
                            {
                                // Set only when non-empty; otherwise UserId keeps the value the
                                // api client was built with.
                                EpicContext.UserId = resp.Id;
                            }
                            EventLog.WriteEntry("DrareDor", "GetUserDetailsByRfid succeeded");
                            // Each attempt repeats the full call; with a retry count of 3, three
                            // replies without an assertion fall through to the outer loop.
                            for (uint i = 0; i < ConfigHelper.GetRetryCount(); i++)
                            {
                                var clientWorkstation = Environment.GetEnvironmentVariable("CLIENTNAME");
                                var epicResp = await api.AuthenticateEpicAsync(resp.response_data.Username, EpicContext.SAMLAudience, Environment.UserDomainName, clientWorkstation, Environment.GetEnvironmentVariable("USERDNSDOMAIN"));
                                msg = "Authenticate second factor returnerd user:" + resp.response_data.Username + " token:" + (string.IsNullOrEmpty(epicResp.SamlAssertion) ? "none" : "received");
                                if (!string.IsNullOrEmpty(epicResp.SamlAssertion) && !string.IsNullOrEmpty(resp.response_data.Username))
                                {
                                    // The ID from the second-factor reply overwrites the one taken
                                    // from the badge lookup.
                                    EpicContext.UserId = epicResp.Id;
                                    EventLog.WriteEntry("DrareDor", msg);
                                    return new SdkEventArgs { EventType = SdkEventType.Success, SAMLToken = epicResp.SamlAssertion };
                                }
                            }
                        }
                        else
                        {
                            EventLog.WriteEntry("DrareDor", $"GetUserDetailsByRfid failed");
                        }
                    }
                    else
                    {
                        _logger.Trace("CaptureRFIDAsync ignoring empty data");
                        // Cancellation during this wait throws, and the catch returns the failure
                        // result.
                        await Task.Delay(200, cancellationTokenSource.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "CaptureRFID got exception " + ex.Message;
                EventLog.WriteEntry("DrareDor", msg);
                _logger.Warn(ex, "CaptureRFID failed.");
                return failureMessage;
            }


            // Reached when result came back true without a successful second factor, or when
            // cancellation ended the loop.
            string message = "Badge Authentication Failed.";
            return new SdkEventArgs { EventType = SdkEventType.Fail, Message = message };
        }

        /// <summary>
        /// Runs passive sign-ins until cancelled. Each badge result is reported to the host, a
        /// failed or cancelled one as Cancel, then it waits 2 seconds before listening again.
        /// </summary>
        private async Task PassiveActionListenerAsync(CancellationTokenSource cancellationTokenSource)
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                var errorMessage = string.Empty;
                var response = new Dictionary<string, string>();
                string msg = string.Empty;
                EventLog.WriteEntry("DrareDor", $"HandlePassiveAction - capturing rfid");
                receiverHelper.SdkResponse = await CaptureRFIDAsync(cancellationTokenSource);
                EventLog.WriteEntry("DrareDor", $"HandlePassiveAction - captured rfid");

                // Any event type other than Success, Fail included, counts as a failure.
                bool failed = (receiverHelper.SdkResponse.EventType != SdkEventType.Success);
                
                // will be null if failed
                var token = receiverHelper.SdkResponse.SAMLToken;
                // Assigned on every pass, failed or not.
                AppState.SAMLAssertion = token;
                (response, failed, errorMessage) = HandleAuthenticationResponse(failed, token);

                msg = "HandlePassiveAction " + LogResponse(response);
                EventLog.WriteEntry("DrareDor", msg);
                _logger.Trace(msg);

                // The Cancel or Success choice follows the flag from HandleAuthenticationResponse,
                // which can turn a Success capture into a failure when the token is missing or is
                // not valid base64.
                if(!EpicContext.AuthenticationHost.ActionComplete(failed ? AuthenticationCommon.AuthenticationResult.Cancel : AuthenticationCommon.AuthenticationResult.Success, response, "COM.MIBEREN.EPIC"))
                    _logger.Error("HandlePassiveAction(Async) failed.");
                // This wait takes no cancellation token, so a cancel arriving now still waits the
                // full 2 seconds before the loop condition ends it.
                await Task.Delay(2000);
            }
        }

        /// <summary>
        /// For a PassiveResponse action, starts the background listener and returns at once with
        /// "IsAsynchronous", plus "LaunchNextDevice" when the host supports it; results reach the
        /// host later through the listener. Any other action returns failed true with a Fail SDK
        /// response and still carries "IsAsynchronous".
        /// </summary>
        public (bool failed, string errorMessage, Dictionary<string, string> response) HandlePassiveAction()
        {
            var errorMessage = string.Empty;
            var response = new Dictionary<string, string>();
            string token = string.Empty;

            bool failed = false;
            EventLog.WriteEntry("DrareDor", "HandlePassiveAction - entry");
            if (EpicContext.AuthenticationAction != AuthenticationCommon.AuthenticationAction.PassiveResponse)
            {
                _logger.Trace("HandlePassiveAction passive auth expected");

                EventLog.WriteEntry("DrareDor", $"HandlePassiveAction - passive authentication expected");
                failed = true;
                receiverHelper.SdkResponse = new SdkEventArgs { EventType = SdkEventType.Fail, Message = "Only Passive Authentication supported for Narrator(62) context." };
            }

            string msg = string.Empty;
            if (!failed)
            {

                try
                {
                    // The listener is not awaited and runs until EpicContext's token is cancelled;
                    // the token given to Task.Run only stops the task from starting if it is
                    // already cancelled.
                    Task.Run(() => PassiveActionListenerAsync(EpicContext.CancellationTokenSource), EpicContext.CancellationTokenSource.Token);
                }
                catch (AggregateException ex)
                {
                    msg = "HandlePassiveAction got exception " + ex.Message;
                    EventLog.WriteEntry("DrareDor", msg);
                    _logger.Trace(ex, "Narrator(62)");
                    (response, failed, errorMessage) = HandleAuthenticationResponse(failed, token);
                    msg = $"HandlePassiveAction HandleAuthenticationResponse returned response:{ReceiverHelper.DictionaryToString(response)} failed:{failed} error:{errorMessage}";
                    EventLog.WriteEntry("DrareDor", msg);
                    return (failed, errorMessage, response);
                }

            }

            response.Add("IsAsynchronous", "true");
            if(EpicContext.SupportsLaunchNextDevice)
                response.Add("LaunchNextDevice", "true");

            EventLog.WriteEntry("DrareDor", msg);
            return (failed, errorMessage, response);
        }

        /// <summary>
        /// Resets the local state to Unknown, then, if the controller returns a lock state, copies
        /// it into the state manager. When diagnostics are on it switches logging to Trace, and it
        /// flags legacy mode for versions below 2 (version 1 is legacy, version 2 is not).
        /// </summary>
        private static void UpdateState()
        {
            var lsm = LocalStateManager.GetInstance();
            lsm?.SetLocalState(LocalStateManager.LocalStates.Unknown);

            var wc = WorkStationController.GetController();
            if (wc != null)
            {
                var (result, _, wsi) = wc.GetWorkStationLockState();
                if (result)
                {
                    lsm?.UpdateState(wsi);
                    if (wsi.DiagnosticsEnabled)
                    {
                        LoggingHelper.ReconfigureLoggers(NLog.LogLevel.Trace);
                    }
                    AppState.LegacyVersion = wsi.Version < 2;
                    var msg = $"UpdateState: state:{wsi.State} username:{wsi.UserName} domain:{wsi.Domain} dns:{wsi.DnsDomain} time:{wsi.Timestamp} action:{wsi.SessionEndAction} diag:{wsi.DiagnosticsEnabled} version:{wsi.Version} reauth:{wsi.ReAuthUponTimeout}";
                    _logger.Info(msg);
                }
            }
        }

        /// <summary>
        /// Builds a short log form of a response: the "ID" value and, for tokens longer than 20
        /// characters, only the 6 characters at indexes 5 to 10; shorter tokens and all other keys
        /// are left out.
        /// </summary>
        private static string LogResponse(Dictionary<string, string> response)
        {
            var formatted = string.Empty;
            if (response.ContainsKey("ID"))
            {
                formatted += "ID:" + response["ID"];
            }
            if (response.ContainsKey("SAMLToken"))
            {
                var token = response["SAMLToken"];
                // The length test keeps Substring(5, 6) in range, which needs at least 11
                // characters.
                if (!string.IsNullOrEmpty(token) && token.Length > 20)
                {
                    formatted += " SAMLToken:";
                    formatted += token.Substring(5, 6);
                }
            }
            return formatted;
        }


        /// <summary>
        /// True only when the workstation reports Locked or SessionEnded and the local state is
        /// neither Asynchronous nor AwaitingAuthentication; with no state manager it returns false.
        /// </summary>
        private static bool AreCredentialsAvailable()
        {
            bool available = false;
            var lsm = LocalStateManager.GetInstance();
            if (lsm != null)
            {
                var localState = lsm.GetState();
                var localStates = lsm.GetLocalState();
                available = ((localState.State == WorkStationLockStates.Locked || localState.State == WorkStationLockStates.SessionEnded) && (localStates != LocalStateManager.LocalStates.Asynchronous && localStates != LocalStateManager.LocalStates.AwaitingAuthentication)); 
            }
            return available;
        }

        /// <summary>
        /// Completes a deferred search: second factor for the current user, then reported to the
        /// host as Success with the response built, or as Cancel when it failed.
        /// </summary>
        public void Authenticate()
        {
            string token = string.Empty;
            string workstation = Environment.GetEnvironmentVariable("CLIENTNAME");

            Dictionary<string, string> response = new Dictionary<string, string>();
            (EpicContext.UserId, token) = LogonContextHelper.AuthenticateSecondFactor(EpicContext.UserId, EpicContext.SAMLAudience, workstation);
            bool failed = false;
            string errorMessage = string.Empty;
            (response, failed, errorMessage) = HandleAuthenticationResponse(failed, token);
            var message = $"Authenticate async response:{LogResponse(response)} failed1:{failed} error:{errorMessage}";
            _logger.Info(message);
            
            // save this for winlogon provider, it needs to exchange it for a windows logon token
            AppState.SAMLAssertion = token;

            EventLog.WriteEntry("DrareDor", message);
            // A false return is only logged; the result is not sent again.
            if (!EpicContext.AuthenticationHost.ActionComplete(failed ? AuthenticationCommon.AuthenticationResult.Cancel : AuthenticationCommon.AuthenticationResult.Success, response, "COM.MIBEREN.EPIC"))
            {
                _logger.Error("Authenticate ActionComplete failed.");
                EventLog.WriteEntry("DrareDor", "Authenticate ActionComplete failed.");
            }
        }

        static void UpdateInitialCall(bool value)
        {
            _initialCall = value;
        }

        /// <summary>
        /// Runs one second after a deferred search starts. When the host supports launching the
        /// next device it reports nothing; otherwise it sets a Cancel SDK response and completes
        /// the action as Cancel, with "IsAsynchronous" and "LaunchNextDevice" in the response.
        /// </summary>
        private async Task CancelTask()
        {
            await Task.Delay(1000);

            var response = new Dictionary<string, string>();
            response.Add("IsAsynchronous", "true");
            if(EpicContext.SupportsLaunchNextDevice)
            {
                response.Add("LaunchNextDevice", "true");
            }
            else
            { 
                response.Add("LaunchNextDevice", "true");
                receiverHelper.SdkResponse = new SdkEventArgs { EventType = SdkEventType.Cancel, Message = "MibeRen authentication failed.\n" };
                _logger.Trace("Cancelling since launch next device is false");
                EpicContext.AuthenticationHost.ActionComplete(AuthenticationCommon.AuthenticationResult.Cancel, response, "COM.MIBEREN.EPIC");
            }
        }

        /// <summary>
        /// Needs an editable user ID. When credentials are not available and the host accepts
        /// asynchronous results, it stores the host and this handler in AppState and returns
        /// "IsAsynchronous" so Authenticate can complete it later. Otherwise it runs the second
        /// factor synchronously and returns the built response.
        /// </summary>
        public Dictionary<string, string> HandleSearchAction(ref bool failed, ref string errorMessage)
        {
            _logger.Trace("HandleSearchAction");
            EventLog.WriteEntry("DrareDor", "HandleSearchAction");
            var response = new Dictionary<string, string>();

            if (!EpicContext.UserIDEditable)
            {
                failed = true;
                errorMessage = $"UserID should be Editable for Context 0";
            }
            else
            {

                string token = string.Empty;
                string workstation = Environment.GetEnvironmentVariable("CLIENTNAME");

                if (_initialCall)
                {
                    // Workstation state is loaded once per process, before the availability check
                    // reads it.
                    UpdateState();
                    UpdateInitialCall(false);
                }

                // If the workstation has marked itself as locked then we have to respond synchronously
                // other wise the user may have never initiated auth will who knows what is going on w/ the 
                // receiver process.

                if (!AreCredentialsAvailable() && EpicContext.SupportsAsynchronous)
                {
                    _logger.Trace("Credentials not available. Using async authentication");

                    // Fresh AppState token, host and handler, so the deferred search can be
                    // finished against this same host and handler.
                    AppState.CreateToken();
                    AppState.SetHost(EpicContext.AuthenticationHost);
                    AppState.SetWorkFlowHandler(this);
                    try
                    {
                        // Keeps a background task pending, without holding a thread, until the
                        // AppState token is cancelled; exceptions inside it do not reach the catch.
                        Task.Run(() => Task.Delay(-1, AppState.CancellationTokenSource.Token));
                    }
                    catch (Exception ex)
                    {
                        string msg = "HandleSearchAction(Async) exception " + ex.Message;
                        _logger.Warn(msg);
                        EventLog.WriteEntry("DrareDor", "HandleSearchAction(Async) exception");
                    }

                    response.Add("IsAsynchronous", "true");
                    if(EpicContext.SupportsLaunchNextDevice)
                    {
                        response.Add("LaunchNextDevice", "true");
                    }
                    else
                    {
                        // MibeRen does not have this executable. So if nextDevice is false we should cancel to reduce user wait.
                        response.Add("LaunchNextDevice", "true");
                        EpicContext.UserId = string.Empty;
                        AppState.InvalidEpicUserId = string.Empty;
                        // Discarded task; CancelTask waits one second before cancelling, so this
                        // method's asynchronous response is returned first.
                        _ = Task.Run(async () => await CancelTask());
                    }
                    return response;
                }
                (EpicContext.UserId, token) = LogonContextHelper.AuthenticateSecondFactor(EpicContext.UserId, EpicContext.SAMLAudience, workstation, false);
                (response, failed, errorMessage) = HandleAuthenticationResponse(failed, token);
                AppState.SAMLAssertion = token;
                var message = $"HandleSearchAction Sync response:{ LogResponse(response)} failed1:{failed} error:{errorMessage}";
                _logger.Info(message);
                EventLog.WriteEntry("DrareDor", message);
            }

            return response;
        }


        /// <summary>
        /// Logs a transaction.
        /// </summary>
        /// <remarks>
        /// This method is non-blocking. It starts a separate thread which logs the transaction.
        /// </remarks>
        public void LogTransaction(bool failed, string errorMessage, Exception ex)
        {
            // Formatting and logging happen on the thread pool. Any exception, including a null
            // errorMessage reaching Replace, is swallowed, so the caller never sees a logging
            // failure.
            Task.Run(() => 
            {
                try
                {
                    var parameters = $"userType:{EpicContext.AuthenticationObject}, action: {EpicContext.AuthenticationAction}, requestedInfo: {ReceiverHelper.DictionaryToString(EpicContext.RequestedInfo)}";
                    string stackTrace = string.Empty;
                    if (ex != null)
                        stackTrace = ex.Message + "\n" + ex.StackTrace + "\n " + ex.InnerException?.Message + "\n" + ex.InnerException?.StackTrace;

                    // Bell characters ('\a') in the message are replaced with '-' before logging.
                    var info = $"{parameters}, failed:{failed}, errorMessage: {errorMessage.Replace('\a', '-')}, exception: {stackTrace}";
                    _logger.Trace(info);
                }
                catch
                {
                    // ignore
                }
            });
        }
    }
}
