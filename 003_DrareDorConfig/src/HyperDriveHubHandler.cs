/*
 * Subscribes to a notification hub by posting form fields to a fixed URL, then posts event
 * notifications to the same URL. Both calls share _hubUrl, the channel endpoint the hub returns:
 * SubscribeAsync sets it, even to empty, while SendRequestAsync replaces it only when a new one
 * comes back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.DataModels;
using Newtonsoft.Json;

namespace DrareDor.Config
{
    internal class HyperDriveHubHandler
    {
        private readonly string _hyperDriveUrl;
        private string _hubUrl;
        private readonly string _topic;
        /// <summary>
        /// Passed to both HTTP calls so the owner can cancel them.
        /// </summary>
        private CancellationToken _token;

        public readonly struct WebSocketResponse
        {
            /// <summary>
            /// JsonConstructor lets Json.NET fill the get-only Id and Status through this
            /// constructor, matching the lower-case JSON names below.
            /// </summary>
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

        public HyperDriveHubHandler(string url, string topic, CancellationToken token)
        {
            _hyperDriveUrl = url;
            _topic = topic;
            _token = token;
        }

        /// <summary>
        /// Builds the four fixed subscription fields; a fifth, hub.channel.endpoint, is added only
        /// when url is non-empty, and its value comes from _hubUrl, not from url. SubscribeAsync
        /// passes no argument, so it sends four.
        /// </summary>
        private List<KeyValuePair<string, string>> GetKeyValuePairs(string url = "")
        {
            var keyValues = new List<KeyValuePair<string, string>>(4)
            {
                new KeyValuePair<string, string>("hub.topic", _topic),
                new KeyValuePair<string, string>("hub.mode", "subscribe"),
                new KeyValuePair<string, string>("hub.events", "com.epic.shutdown,com.epic.userhibernate,com.epic.userlogin,com.epic.userlogout,userhibernate,userlogout,Patient-open,Patient-close"),
                new KeyValuePair<string, string>("hub.channel.type", "websocket")
            };

            if (!string.IsNullOrEmpty(url))
            {
                keyValues.Add(new KeyValuePair<string, string>("hub.channel.endpoint", _hubUrl));
            }

            return keyValues;
        }

        private bool ParseResponse(in SubscribeHubResponse response)
        {
            _hubUrl = response.HubChannelEndPoint;
            // A subscription counts as successful only when the hub returned a non-empty endpoint.
            return !string.IsNullOrEmpty(_hubUrl);
        }

        public async Task<bool> SubscribeAsync()
        {
            var url = _hyperDriveUrl;
            var keyValues = GetKeyValuePairs();
            var response = await HttpHandler.PerformHttpFormRequestAsync<SubscribeHubResponse>(url, keyValues, _token, App.GetDynamicClToken());
            return ParseResponse(in response);
        }

        private void UpdateHubUrl(in SubscribeHubResponse hubResponse)
        {
            if (!string.IsNullOrEmpty(hubResponse.HubChannelEndPoint))
            {
                _hubUrl = hubResponse.HubChannelEndPoint;
            }
        }

        //https://www.epic.com/open-epic/developers/getting-started/subspaces
        private HubNotifyRequest GenerateHubNotifyRequest(string subspaceEvent, bool force = true)
        {
            // Every notification carries one context with the force flag, an empty key and an
            // empty resource.
            var resource = new Resource("", "", null);
            var eventContexts = new List<EventContext>
            {
                new EventContext(force, "", resource)
            };

            var notifyEvent = new HubNotifyEvent(_topic, subspaceEvent, eventContexts);
            // Each request gets a fresh GUID as its id, and its timestamp is the current UTC time
            // in the current culture's default format.
            return new HubNotifyRequest(DateTime.UtcNow.ToString(), Guid.NewGuid().ToString(), notifyEvent);
        }

        public async Task SendRequestAsync(string subspaceEvent, bool force = true)
        {
            var url = _hyperDriveUrl;
            var response = await HttpHandler.PerformHttpRequestAsync<HubNotifyRequest, SubscribeHubResponse>(GenerateHubNotifyRequest(subspaceEvent, force), url, _token, App.GetDynamicClToken());
            UpdateHubUrl(in response);
        }
    }
}
