/*
 * Subscribes to a hub at _hyperDriveUrl, listens on a WebSocket for its notifications, turns them
 * into local login and lock state changes, and posts this machine's own events back to the hub.
 * SubscribeAsync or ResubscribeAsync posts form data and gets back a channel endpoint, and
 * HubMonitoringTaskAsync connects to that endpoint and reassembles each message. Messages
 * containing "hub.mode" are subscription results: they schedule a renewal 300 s before the lease
 * ends, or tell the monitor to exit when the subscription has expired. All other messages are
 * event notifications, which are acted on and answered with their id and status "200".
 * _lockedTime, set by SecureAsync and LogoutAsync, makes logout and hibernate notices that arrive
 * within LogoutDelay seconds be ignored. Renewal goes RenewAsync, then RefreshTaskAsync, then
 * ResubscribeAsync, which gets a fresh token and starts a new monitor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.DataModels;
using Newtonsoft.Json;
using NLog;

namespace DrareDor.SubSpace
{
    internal class HyperDriveHubHandler
    {
        private static readonly Logger _logger = LogManager.GetLogger("sst-hdrvhubhndlr");
        /// <summary>
        /// the config 
        /// </summary>
        private readonly ConfigModel _configModel;

        /// <summary>
        /// last locked time
        /// </summary>
        private DateTime _lockedTime;

        private EpicContext _context;

        private readonly string _hyperDriveUrl;
        private readonly string _topic;

        //cancellation token
        private CancellationToken _token;

        /// <summary>
        /// one time constructor
        /// </summary>
        /// <param name="url"></param>
        /// <param name="topic"></param>
        /// <param name="configModel"></param>
        /// <param name="token"></param>
        public HyperDriveHubHandler(string url, string topic, ConfigModel configModel, EpicContext context, CancellationToken token)
        {
            _configModel = configModel;
            // MinValue makes the elapsed time in HandleOtherResponses very large, so a logout
            // notice that arrives before any local lock always passes the LogoutDelay check.
            _lockedTime = DateTime.MinValue;
            _context = context;
            _hyperDriveUrl= url;
            _topic = topic;
            _token = token;
        }

        /// <summary>
        /// key value constructor
        /// </summary>
        /// <returns></returns>
        private List<KeyValuePair<string, string>> GetKeyValuePairs()
        {
            // The same four form fields are used for the first subscription and for every renewal.
            // The events value is one comma-separated list, and the channel type asks for a
            // WebSocket endpoint.
            var formData = new List<KeyValuePair<string, string>>(4)
            {
                new KeyValuePair<string, string>("hub.topic",_topic),
                new KeyValuePair<string, string>("hub.mode","subscribe"),
                new KeyValuePair<string, string>("hub.events","com.epic.shutdown,com.epic.userhibernate,com.epic.userlogin,com.epic.userlogout,userhibernate,userlogout,Patient-open,Patient-close"),
                new KeyValuePair<string, string>("hub.channel.type","websocket")
            };
            return formData;
        }

        /// <summary>
        /// parse the response
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private static (bool, string) ParseResponse(in SubscribeHubResponse response)
        {
            var url = response.HubChannelEndPoint;
            // Success means only that HubChannelEndPoint is not empty; the endpoint is returned
            // unchanged, including when it is null or empty.
            return (!string.IsNullOrEmpty(url), url);
        }

        /// <summary>
        /// subscribe
        /// </summary>
        /// <returns></returns>
        public async Task<(bool, string)> SubscribeAsync()
        {
            var endPoint = _hyperDriveUrl;

            var formData = GetKeyValuePairs();
            // Uses the token that GetAccessToken stored in SubspaceHelper earlier. Unlike
            // ResubscribeAsync, this starts no monitor and only returns the endpoint.
            var response = await HttpHandler.PerformHttpFormRequestAsync<SubscribeHubResponse>(endPoint, formData, _token, SubspaceHelper.GetDynamicClToken());

            return ParseResponse(in response);
        }

        /// <summary>
        /// resubcribe
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ResubscribeAsync()
        {
            //the hub endpoint to subscribe
            var endPoint = _hyperDriveUrl;

            //get the dynamic client id
            var configModel = ConfigHelper.LoadConfig();
            // The config is reloaded to get the current dynamic client id. GetAccessToken also
            // stores the new token in SubspaceHelper, where SendRequestAsync later reads it.
            var dynaHandler = new DynamicClientHandler(_hyperDriveUrl, configModel.DynamicClientId, _token);
            var dynamicToken= dynaHandler.GetAccessToken();

            var formData = GetKeyValuePairs();
            var response = await HttpHandler.PerformHttpFormRequestAsync<SubscribeHubResponse>(endPoint, formData, _token, dynamicToken);

            var (result, hubUrl) = ParseResponse(in response);

            if (result)
            {
                // The new monitor runs detached and its task is discarded. The previous monitor
                // keeps running until it receives the "Subscription expired" denial.
                _ = Task.Run(() => HubMonitoringTaskAsync(hubUrl));
            }

            return result;
        }

        /// <summary>
        /// renew the hub subscription
        /// </summary>
        /// <param name="delay"></param>
        /// <returns></returns>
        private async Task RenewAsync(int delay)
        {
            _logger.Trace("RenewAsync-entry");
            //delayinseconds
            await Task.Delay(delay * 1000);
            _logger.Trace("RenewAsync-after delay");

            await RefreshTaskAsync();
            _logger.Trace("RenewAsync-after refresh");
        }

        /// <summary>
        /// handle the hub notify response
        /// </summary>
        /// <param name="jsonText"></param>
        private bool HandleHubNotifyResponse(string jsonText)
        {
            // Only a denial whose reason contains "Subscription expired" sets this; every other
            // message leaves the monitor running.
            bool exit = false;

            _logger.Trace(jsonText);
            var hubNotifyEvents = JsonConvert.DeserializeObject<HubNotifyResponse>(jsonText);
            // Any mode other than "denied" takes the success path, but only "subscribe" with a
            // positive lease schedules a renewal.
            if (hubNotifyEvents.Mode != "denied")
            {
                _logger.Trace("Success event: reason:" + hubNotifyEvents.Reason + " mode:" + hubNotifyEvents.Mode);
                if (hubNotifyEvents.Mode.Equals("subscribe") && hubNotifyEvents.LeasePeriod > 0)
                {
                    // The renewal runs detached and starts 300 s before the lease runs out.
                    _ = Task.Run(() => RenewAsync(hubNotifyEvents.LeasePeriod - 300));
                }
            }
            else
            {
                _logger.Info("Failed. Reason:" + hubNotifyEvents.Reason + " mode:" + hubNotifyEvents.Mode);

                //subspace has shutdown
                if (!string.IsNullOrEmpty(hubNotifyEvents.Reason))
                {
                    // Reasons are matched by substring, and the two checks are independent, so a
                    // reason containing both phrases both terminates and exits.
                    if (hubNotifyEvents.Reason.Contains("Subspace has been shut down"))
                    {
                        SubspaceHelper.Terminate();
                    }
                    if (hubNotifyEvents.Reason.Contains("Subscription expired"))
                    {
                        _logger.Trace("setting exit to true due to expiry");

                        exit = true;
                    }
                }
            }

            return exit;
        }

        /// <summary>
        /// store patient id
        /// </summary>
        /// <param name="response"></param>
        private static void StorePatientId(in HubNotifyRequest response)
        {
            // Only the first context entry is read, and the patient id is only written to the log.
            if (response.HubNotifyEvents.Context != null && response.HubNotifyEvents.Context.Count > 0)
            {
                var patientId = response.HubNotifyEvents.Context[0].Resource.Id;
                var message = "Patient opened:" + patientId;
                _logger.Info(message);
            }
        }

        /// <summary>
        /// invokes login event
        /// </summary>
        private static void OnEpicLogonNotification()
        {
            // Order: local state becomes LoggedIn, SubspaceHelper is marked unlocked, then the
            // workstation is set to the V2 unlocked state.
            LocalStateManager.GetInstance()?.SetLocalState(LocalStateManager.LocalStates.LoggedIn);
            SubspaceHelper.SetUnlocked();
            var wsController = WorkStationController.GetController();
            //in all cases session action for login will be unlock workstation
            wsController?.SetWorkStationLockState(WorkStationLockStates.WorkStationUnlockedV2);

        }

        /// <summary>
        /// invokes logout event
        /// </summary>
        private async Task OnEpicLogoutNotificationAsync(string eventName, bool timedOut)
        {
            // Re-authentication applies only when ReAuthUponTimeout is enabled and the logout came
            // from a system timeout. In that case the workstation is not locked.
            var reAuth = LocalStateManager.GetInstance().ReAuthUponTimeout && timedOut;

            await Task.Run(() =>
            {
                if (!reAuth)
                {
                    // "userlogout" maps to LoggedOut; any other event, such as a hibernate, maps
                    // to LoggedOutHibernated.
                    LocalStateManager.GetInstance()?.SetLocalState(eventName == ("userlogout") ? LocalStateManager.LocalStates.LoggedOut : LocalStateManager.LocalStates.LoggedOutHibernated);

                    // Legacy versions use the single-argument lock call. Otherwise the V2 call
                    // locks the workstation (flag 1) and passes 1 or 0 depending on the context's
                    // SlingshotMode.
                    if (AppState.LegacyVersion)
                        WorkStationController.GetController()?.SetWorkStationLockState(WorkStationLockStates.WorkStationLocked);
                    else
                        WorkStationController.GetController()?.SetWorkStationLockStateV2(WorkStationLockStates.WorkStationLocked, 1, _context.SlingshotMode ? 1 : 0);
                    SubspaceHelper.SetLocked();
                }
                else
                {
                    //wait for the login to happen iteslf
                    if (eventName == "userlogout")
                    {
                        LocalStateManager.GetInstance()?.SetLocalState(LocalStateManager.LocalStates.NotLoggedIn);
                    }
                }
            });
        }

        //check whether its a inactivity timeout
        private bool IsSystemTimeout(HubNotifyRequest response)
        {
            try
            {
                //{"id":"0jlhtqlm3mhwuuqh212u0j","hub.event":"userlogout","context":[{"force":true,"key":"parameters","resource":{"resourceType":"Parameters","parameter":[{"name":"reason","valueCoding":{"code":"mibeRen-timeout","system":"text"}},{"name":"code","valueCoding":{"code":"system-timeout","system":"text"}}]}}, {...}]}
                var context = response.HubNotifyEvents.Context.Find(x => x.Key.Equals("parameters"));
                if (context.Resource.ResourceType.Equals("Parameters"))
                {
                    _logger.Debug(JsonConvert.SerializeObject(context.Resource));
                    var param = context.Resource.Parameters.Find(x => x.Name.Equals("code"));
                    var vc = param.ValueCoding;
                    return vc.Code.Equals("system-timeout");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception in IsSystemTimeout");
            }
            return false;
        }

        /// <summary>
        /// handle the response for login/logout
        /// </summary>
        /// <param name="jsonText"></param>
        /// <returns></returns>
        private string HandleOtherResponses(string jsonText)
        {
            _logger.Trace(jsonText);

            var response = JsonConvert.DeserializeObject<HubNotifyRequest>(jsonText);

            // An empty event name dispatches nothing, but the id is still returned so the message
            // is acknowledged.
            if (!string.IsNullOrEmpty(response.HubNotifyEvents.NotifiedEvent))
            {
                if (response.HubNotifyEvents.NotifiedEvent == "userlogout" || response.HubNotifyEvents.NotifiedEvent == "userhibernate")
                {
                    bool systemTimeout = false;

                    // Only userlogout checks for a timeout and resets EpicState to NotLoggedIn;
                    // for userhibernate, systemTimeout stays false.
                    if (response.HubNotifyEvents.NotifiedEvent == "userlogout")
                    {
                        // manual logout, go back to not logged in
                        _logger.Trace("Setting not logged in");
                        if (IsSystemTimeout(response))
                        {
                            systemTimeout = true;
                        }
                        EpicState.SetState(EpicStates.NotLoggedIn);
                    }

                    // Example: with LogoutDelay 10, a notice 3 s after SecureAsync is ignored (3
                    // is not above 10), while one 15 s after is acted on.
                    if ((DateTime.UtcNow - _lockedTime).TotalSeconds > _configModel.LogoutDelay)
                    {
                        _logger.Info("logout detected!!!");
                        _ = Task.Run(() => OnEpicLogoutNotificationAsync(response.HubNotifyEvents.NotifiedEvent, systemTimeout));
                    }
                }
                else if (response.HubNotifyEvents.NotifiedEvent == "com.epic.userlogin")
                {
                    _logger.Info("login detected");
                    //check last sent time
                    if ((DateTime.UtcNow - EpicState.LoginTimestamp).TotalSeconds < 5)
                    {
                        EpicState.SetState(EpicStates.LoggedIn);
                        _ = Task.Run(OnEpicLogonNotification);
                    }
                }
                else if (response.HubNotifyEvents.NotifiedEvent == "Patient-open")
                {
                    StorePatientId(in response);
                }
                else if (response.HubNotifyEvents.NotifiedEvent == "Patient-close")
                {
                    _logger.Info("patient closed");
                }
            }

            // Every parsed notification returns its id, so the monitor acknowledges it whether it
            // was acted on or not.
            return response.Id;
        }

        /// <summary>
        /// handles the raw response 
        /// </summary>
        /// <param name="jsonText"></param>
        private (string, bool) HandleResponse(string jsonText)
        {
            var id = string.Empty;
            bool exit = false;

            // Messages are sorted by searching the raw text for "hub.mode"; everything else,
            // including empty text, goes to HandleOtherResponses.
            if (!string.IsNullOrEmpty(jsonText) && jsonText.Contains("hub.mode"))
            {
                exit = HandleHubNotifyResponse(jsonText);
            }
            else
            {
                id = HandleOtherResponses(jsonText);
            }
            
            return (id, exit);
        }

        private (string, bool) HandleResponse(WebSocketReceiveResult result, MemoryStream memoryStream)
        {
            // Only text frames are decoded, as UTF-8. Binary frames, close frames and empty text
            // give an empty id and no exit, so nothing is sent back.
            if (result.MessageType == WebSocketMessageType.Text)
            {
                using (var reader = new StreamReader(memoryStream, Encoding.UTF8))
                {
                    var jsonText = reader.ReadToEnd();
                    if (!string.IsNullOrEmpty(jsonText))
                    {
                        return HandleResponse(jsonText);
                    }
                }
            }

            return (string.Empty, false);
        }

        /// <summary>
        /// takes care to subscribe and listen for the responses
        /// </summary>
        /// <returns></returns>
        public async Task HubMonitoringTaskAsync(string hubUrl)
        {
            //used to differentiaye between multiple instances
            var instanceId = Guid.NewGuid().ToString();
            _logger.Info("HubMonitoringTaskAsync " + instanceId + " enter");

            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(hubUrl), _token);

            // The loop ends on cancellation, when the server's close frame arrives, or when a
            // handled message asks to exit.
            while (!_token.IsCancellationRequested && !(socket.State == WebSocketState.CloseReceived))
            {
                using (var memoryStream = new MemoryStream())
                {
                    // The 8192-byte buffer is reused for each frame, and each frame is appended to
                    // the stream until EndOfMessage, so longer messages are rebuilt in full.
                    var data = new ArraySegment<byte>(new byte[8192]);
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(data, _token);
                        await memoryStream.WriteAsync(data.Array, data.Offset, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // The stream must be rewound; otherwise the reader would start at the end and
                    // find no text.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    var (id, exit) = HandleResponse(result, memoryStream);
                    _logger.Trace($"HubMonitoringTask id:{id} exit:{exit}");

                    if(!string.IsNullOrEmpty(id))
                    {
                        // The acknowledgement is sent as one text message of the form
                        // {"id":...,"status":"200"}.
                        var rObject = new WebSocketResponse(id, "200");
                        var responseJson = JsonConvert.SerializeObject(rObject);
                        var responseBytes = Encoding.UTF8.GetBytes(responseJson);
                        _logger.Trace("response is: " + responseJson);

                        var responseData = new ArraySegment<byte>(responseBytes, 0, responseBytes.Length);

                        await socket.SendAsync(responseData, WebSocketMessageType.Text, true, _token);
                    }

                    if (exit)
                        break;
                }
            }

            _logger.Info("HubMonitoringTaskAsync " + instanceId + " exit");
        }

        /// <summary>
        /// refresh the subscription of hub
        /// </summary>
        /// <returns></returns>
        private async Task RefreshTaskAsync()
        {
            _logger.Info("Resubscribing...");
            // Runs ResubscribeAsync through ErrorHandler, then logs completion either way.
            await ErrorHandler.CatchErrorAsync(ResubscribeAsync);
            _logger.Info("Resubscribed");
        }

        /// <summary>
        /// generate hub notify request
        /// </summary>
        /// <param name="subspaceEvent"></param>
        /// <param name="force"></param>
        /// <returns></returns>
        private HubNotifyRequest GenerateHubNotifyRequest(string subspaceEvent, bool force = true)
        {
            // The request carries one context entry with an empty key, an empty resource and the
            // given force flag. It also gets a fresh GUID id and the current UTC time as text.
            Resource resource = new Resource("", "", null);
            var context = new List<EventContext>
            {
                new EventContext(force, "", resource)
            };
            var hubEvents = new HubNotifyEvent(_topic, subspaceEvent, context);
            return new HubNotifyRequest(DateTime.UtcNow.ToString(), Guid.NewGuid().ToString(), hubEvents);
        }

        /// <summary>
        /// send subspace event
        /// </summary>
        /// <param name="subspaceEvent"></param>
        /// <returns></returns>
        public async Task SendRequestAsync(string subspaceEvent, bool force = true)
        {
            var endPoint = _hyperDriveUrl;
            var notifyRequest = GenerateHubNotifyRequest(subspaceEvent, force);

            // The response is typed as SubscribeHubResponse but is not used.
            await HttpHandler.PerformHttpRequestAsync<HubNotifyRequest, SubscribeHubResponse>(notifyRequest, endPoint, _token, SubspaceHelper.GetDynamicClToken());
        }

        /// <summary>
        /// secure event
        /// </summary>
        /// <returns></returns>
        public async Task SecureAsync()
        {
            _logger.Trace("Secure!!!");
            // Set before sending, so a logout or hibernate notice received within LogoutDelay
            // seconds afterwards is not acted on.
            _lockedTime = DateTime.UtcNow;
            await ErrorHandler.CatchError<string, bool, Task>(SendRequestAsync, "com.epic.userhibernate", true);
        }

        /// <summary>
        /// logout event
        /// </summary>
        /// <returns></returns>
        public async Task LogoutAsync(bool force = true)
        {
            _logger.Trace("LogOut!!!");
            // Same timestamp rule as SecureAsync, and the caller chooses the force flag.
            _lockedTime = DateTime.UtcNow;
            await ErrorHandler.CatchError<string, bool, Task>(SendRequestAsync, "com.epic.userlogout", force);
        }

        /// <summary>
        /// unlock event
        /// </summary>
        /// <returns></returns>
        public async Task UnlockAsync()
        {
            _logger.Trace("Unlock!!!");
            // _lockedTime is left unchanged, and login notices are filtered by
            // EpicState.LoginTimestamp instead.
            await ErrorHandler.CatchError<string, bool, Task>(SendRequestAsync, "com.epic.userlogin", true);
        }

        /// <summary>
        /// shut down event
        /// </summary>
        /// <returns></returns>
        public async Task ShutdownAsync()
        {
            _logger.Trace("Shutdown!!!");
            await ErrorHandler.CatchError<string, bool, Task>(SendRequestAsync, "com.epic.shutdown", true);
        }

        /// <summary>
        /// The acknowledgement body sent back for each notification. The JsonConstructor attribute
        /// lets Newtonsoft build this read-only struct from JSON as well.
        /// </summary>
        public readonly struct WebSocketResponse
        {
            [JsonConstructor]
            public WebSocketResponse(string id, string status)
            {
                Id = id;
                Status = status;
            }

            [JsonProperty("id")]
            public string Id { get; }
            [JsonProperty("status")]
            public string Status { get; }
        }
    }
}
