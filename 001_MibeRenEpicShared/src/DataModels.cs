/*
 * Defines the JSON data shapes for device details, key registration, tokens, hub subscription and
 * notification messages, launch and configuration data, and authentication requests and replies.
 * Most are immutable structs whose get-only properties are filled through a [JsonConstructor] and
 * renamed by JsonProperty, while properties without that attribute keep their C# names in JSON.
 * DataModels itself only nests these types and offers GetVersion and MakeDeviceInfo, which supply
 * the assembly version and local machine details that DeviceInfoes and EpicAuthenticationRequest
 * stamp into each request. The namespace-level ApiRequest and TransactionData are mutable, with
 * setters.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Reflection;


namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// A non-static container. Because of the nesting, its ApiRequest is DataModels.ApiRequest, a
    /// separate type from the namespace-level ApiRequest struct with settable fields.
    /// </summary>
    public class DataModels
    {
        /// <summary>
        /// Only os, os_version and app_version are renamed; the other properties serialize under
        /// their C# names. Certify_App_Version and AppVersion carry the same value under two keys,
        /// as do MachineName and DeviceID.
        /// </summary>
        [Serializable]
        public readonly struct DeviceInfoes
        {
            [JsonProperty("os")]
            public string OS { get; }

            [JsonProperty("os_version")]
            public string OsVersion { get; }

            public string Certify_App_Version { get; }

            [JsonProperty("app_version")]
            public string AppVersion { get; }
            public string MachineName { get; }
            public string DeviceID { get; }
            public string AD_Domain { get; }
            public string Local_IP { get; }

            /// <summary>
            /// An empty or null machineName or domainName falls back to Environment.MachineName or
            /// Environment.UserDomainName. Local_IP is computed here on every construction,
            /// including construction by the JSON deserializer.
            /// </summary>
            [JsonConstructor]
            public DeviceInfoes(string os, string osVersion, string certifyAppVersion, string machineName = "", string domainName = "")
            {
                OS = os;
                OsVersion = osVersion;
                Certify_App_Version = certifyAppVersion;
                AppVersion = certifyAppVersion;
                DeviceID = MachineName = String.IsNullOrEmpty(machineName) ? Environment.MachineName : machineName;
                AD_Domain = String.IsNullOrEmpty(domainName) ? Environment.UserDomainName : domainName;
                Local_IP = UtilFunctions.GetLocalIPAddress();
            }
        }

        /// <summary>
        /// Returns the four-part version of the assembly that holds this class, such as 1.0.0.0.
        /// EpicAuthenticationRequest uses it for all three of its version fields.
        /// </summary>
        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        /// <summary>
        /// OS is always the fixed label Windows Server, whatever the host, while OsVersion is
        /// Environment.OSVersion text such as Microsoft Windows NT 10.0.17763.0. Empty names are
        /// passed through so the constructor applies its local-machine fallbacks.
        /// </summary>
        public static DeviceInfoes MakeDeviceInfo(string machineName = "", string domainName = "")
        {
            return new DeviceInfoes("Windows Server", Environment.OSVersion.ToString(), GetVersion(), machineName, domainName);
        }

        [Serializable]
        public readonly struct ApiRequest
        {
            /// <summary>
            /// UserType defaults to an empty string when the constructor gets no value.
            /// </summary>
            public string UserType { get; }
            public DeviceInfoes DeviceInfo { get; }

            [JsonConstructor]
            public ApiRequest(DeviceInfoes deviceInfo, string userType = "")
            {
                DeviceInfo = deviceInfo;
                UserType = userType;
            }
        }

        /// <summary>
        /// response_data is typed as string, so the payload must arrive as a JSON string, and any
        /// structure inside it is left for the caller to parse.
        /// </summary>
        [Serializable]
        public readonly struct CommonApiResponse
        {
            [JsonProperty("response_code")]
            public int ResponseCode { get; }
            [JsonProperty("response_subcode")]
            public int ResponseSubcode { get; }
            [JsonProperty("response_text")]
            public string ResponseText { get; }
            [JsonProperty("response_data")]
            public string ResponseData { get; }

            [JsonConstructor]
            public CommonApiResponse(int responseCode, int responseSubCode, string responseText, string responseData)
            {
                ResponseCode = responseCode;
                ResponseSubcode = responseSubCode;
                ResponseText = responseText;
                ResponseData = responseData;
            }
        }



        /// <summary>
        /// These are the standard JSON Web Key members: kty is the key type and kid its identifier,
        /// and for RSA keys n and e are the base64url modulus and public exponent.
        /// </summary>
        [Serializable]
        public readonly struct JsonWebKey
        {
            [JsonProperty("e")]
            public string E { get; }

            [JsonProperty("n")]
            public string N { get; }

            [JsonProperty("kty")]
            public string Kty { get; }

            [JsonProperty("kid")]
            public string Kid { get; }

            [JsonConstructor]
            public JsonWebKey(string e, string n, string kty, string kid)
            {
                E = e;
                N = n;
                Kty = kty;
                Kid = kid;
            }
        };

        /// <summary>
        /// Wraps the keys in a keys array, the standard layout of a JWK set.
        /// </summary>
        [Serializable]
        public readonly struct JsonWebKeySet
        {
            [JsonProperty("keys")]
            public List<JsonWebKey> Keys { get; }

            [JsonConstructor]
            public JsonWebKeySet(List<JsonWebKey> keys)
            {
                Keys = keys;
            }
        };

        /// <summary>
        /// The registration body pairs the public key set with a software_id.
        /// DynamicAppRegisterResponse carries back only the client_id.
        /// </summary>
        [Serializable]
        public readonly struct DynamicAppRegisterRequest
        {
            [JsonProperty("jwks")]
            public JsonWebKeySet Jwks { get; }

            [JsonProperty("software_id")]
            public string SoftwareId { get; }

            [JsonConstructor]
            public DynamicAppRegisterRequest(JsonWebKeySet jwks, string softwareId)
            {
                Jwks = jwks;
                SoftwareId = softwareId;
            }
        };

        [Serializable]
        public readonly struct DynamicAppRegisterResponse
        {
            [JsonProperty("client_id")]
            public string ClientId { get; }

            [JsonConstructor]
            public DynamicAppRegisterResponse(string clientId)
            {
                ClientId = clientId;
            }
        };

        /// <summary>
        /// The dotted name is one literal JSON key, hub.channel.endpoint, not a path into nested
        /// objects; the same holds for every hub.* name below.
        /// </summary>
        [Serializable]
        public readonly struct SubscribeHubResponse
        {
            [JsonProperty("hub.channel.endpoint")]
            public string HubChannelEndPoint { get; }

            [JsonConstructor]
            public SubscribeHubResponse(string hubChannelEndPoint)
            {
                HubChannelEndPoint = hubChannelEndPoint;
            }
        };

        /// <summary>
        /// lease_seconds is read as a whole number of seconds, and events is kept as one string
        /// rather than a list.
        /// </summary>
        [Serializable]
        public readonly struct HubNotifyResponse
        {
            [JsonProperty("hub.mode")]
            public string Mode { get; }

            [JsonProperty("hub.topic")]
            public string Topic { get; }

            [JsonProperty("hub.events")]
            public string Events { get; }

            [JsonProperty("hub.lease_seconds")]
            public int LeasePeriod { get; }

            [JsonProperty("hub.reason")]
            public string Reason { get; }

            [JsonConstructor]
            public HubNotifyResponse(string mode, string topic, string events, int leasePeriod, string reason)
            {
                Mode = mode;
                Topic = topic;
                Events = events;
                LeasePeriod = leasePeriod;
                Reason = reason;
            }
        };

        /// <summary>
        /// This is the innermost notification type. A HubNotifyRequest holds one HubNotifyEvent,
        /// which holds a list of EventContext. Each EventContext has one Resource, whose Parameters
        /// list pairs a name with this system, code and display triple.
        /// </summary>
        [Serializable]
        public readonly struct ValueCoding
        {
            /// <summary>
            /// Inside this struct the property named System shadows the System namespace, so code
            /// added here must write global::System to reach it.
            /// </summary>
            [JsonProperty("system")]
            public string System { get; }

            [JsonProperty("code")]
            public string Code { get; }

            [JsonProperty("display")]
            public string Display { get; }

            [JsonConstructor]
            public ValueCoding(string system, string code, string display)
            {
                System = system;
                Code = code;
                Display = display;
            }
        }

        [Serializable]
        public readonly struct Parameter
        {
            [JsonProperty("name")]
            public string Name { get; }

            [JsonProperty("valueCoding")]
            public ValueCoding ValueCoding { get; }

            [JsonConstructor]
            public Parameter(string name, ValueCoding valueCoding)
            {
                Name = name;
                ValueCoding = valueCoding;
            }
        }

        [Serializable]
        public readonly struct Resource
        {
            [JsonProperty("resourceType")]
            public string ResourceType { get; }

            [JsonProperty("id")]
            public string Id { get; }

            [JsonProperty("parameter")]
            public List<Parameter> Parameters { get; }

            [JsonConstructor]
            public Resource(string resourceType, string id, List<Parameter> parameters)
            {
                ResourceType = resourceType;
                Id = id;
                Parameters = parameters;
            }
        }

        /// <summary>
        /// One entry of the notification context: a force flag, a key string and the Resource it
        /// refers to.
        /// </summary>
        [Serializable]
        public readonly struct EventContext
        {
            [JsonProperty("force")]
            public bool Force { get; }

            [JsonProperty("key")]
            public string Key { get; }

            [JsonProperty("resource")]
            public Resource Resource { get; }

            [JsonConstructor]
            public EventContext(bool force, string key, Resource resource)
            {
                Force = force;
                Key = key;
                Resource = resource;
            }
        }

        [Serializable]
        public readonly struct HubNotifyEvent
        {
            [JsonProperty("hub.topic")]
            public string Topic { get; }

            [JsonProperty("hub.event")]
            public string NotifiedEvent { get; }

            [JsonProperty("context")]
            public List<EventContext> Context { get; }

            [JsonConstructor]
            public HubNotifyEvent(string topic, string notifiedEvent, List<EventContext> context)
            {
                Topic = topic;
                NotifiedEvent = notifiedEvent;
                Context = context;
            }
        }

        /// <summary>
        /// The outer envelope of a notification: a timestamp and an id, both kept as strings,
        /// around the single event object read from the event key.
        /// </summary>
        [Serializable]
        public readonly struct HubNotifyRequest
        {
            [JsonProperty("timestamp")]
            public string Timestamp { get; }

            [JsonProperty("id")]
            public string Id { get; }

            [JsonProperty("event")]
            public HubNotifyEvent HubNotifyEvents { get; }

            [JsonConstructor]
            public HubNotifyRequest(string timestamp, string id, HubNotifyEvent hubNotifyEvents)
            {
                Timestamp = timestamp;
                Id = id;
                HubNotifyEvents = hubNotifyEvents;
            }
        }

        // JSON deserialized
        [Serializable]
        public readonly struct TokenResponseModel
        {
            /// <summary>
            /// expires_in is the token lifetime in seconds, as in OAuth 2.0 token replies; float
            /// accepts both integer and decimal JSON numbers.
            /// </summary>
            [JsonProperty("access_token")]
            public string AccessToken { get; }

            [JsonProperty("token_type")]
            public string TokenType { get; }

            [JsonProperty("expires_in")]
            public float ExpiresIn { get; }

            [JsonProperty("scope")]
            public string Scope { get; }

            [JsonConstructor()]
            public TokenResponseModel(string accessToken, string tokenType, float expiresIn, string scope)
            {
                AccessToken = accessToken;
                TokenType = tokenType;
                ExpiresIn = expiresIn;
                Scope = scope;
            }
        };

        [Serializable]
        public readonly struct LauncherResponseModel
        {
            [JsonProperty("url")]
            public string Url { get; }

            [JsonProperty("topic")]
            public string Topic { get; }

            /// <summary>
            /// Inside this struct Environment names this property, so reaching System.Environment
            /// here needs its full name.
            /// </summary>
            [JsonProperty("environment")]
            public string Environment { get; }

            [JsonProperty("customerId")]
            public string CustomerId { get; }

            [JsonProperty("timezone")]
            public string TimeZone { get; }

            [JsonProperty("isNew")]
            public bool IsNew { get; }

            [JsonConstructor]
            public LauncherResponseModel(string url, string topic, string environment, string customerId, string timeZone, bool isNew)
            {
                Url = url;
                Topic = topic;
                Environment = environment;
                CustomerId = customerId;
                TimeZone = timeZone;
                IsNew = isNew;
            }
        }

        [Serializable]
        public readonly struct ConfigurationModel
        {
            [JsonProperty("audience")]
            public string Audience { get; }

            /// <summary>
            /// isProduction and isReadOnly are typed as strings, not bool, so callers must parse
            /// the text themselves.
            /// </summary>
            [JsonProperty("isProduction")]
            public string IsProduction { get; }

            [JsonProperty("isReadOnly")]
            public string IsReadOnly { get; }

            [JsonProperty("hyperspaceVersion")]
            public string HyperspaceVersion { get; }

            [JsonProperty("hyperdriveVersion")]
            public string HyperdriveVersion { get; }

            [JsonConstructor]
            public ConfigurationModel(string audience, string isProduction, string isReadOnly,
                string hyperspaceVersion, string hyperdriveVersion)
            {
                Audience = audience;
                IsProduction = isProduction;
                IsReadOnly = isReadOnly;
                HyperspaceVersion = hyperspaceVersion;
                HyperdriveVersion = hyperdriveVersion;
            }
        }

        // authentication

        [Serializable]
        public readonly struct EpicAuthenticationRequest
        {
            [JsonProperty("user_name")]
            public string UserName { get; }

            [JsonProperty("SamlAudience")]
            public string SamlAudience { get; }

            public string MachineName { get; }
            public string DomainName { get; }

            public string DnsDomainName { get; }

            public string SrcVersion { get; }
            public string BuildVersion { get; }
            public string CitrixVersion { get; }
            public string CitrixServerName { get; }

            public DeviceInfoes DeviceInfo { get; }
            [JsonProperty("device_data")]
            public DeviceInfoes DeviceData { get; }

            /// <summary>
            /// DeviceInfo and DeviceData hold the same value and both serialize, once as DeviceInfo
            /// and once as device_data. SrcVersion, BuildVersion and CitrixVersion all take this
            /// library's assembly version. CitrixServerName is always the local machine name,
            /// whatever machineName was passed.
            /// </summary>
            [JsonConstructor]
            public EpicAuthenticationRequest(string userName, string samlAudience, string machineName, string domainName, string dnsDomainName, DeviceInfoes deviceInfo)
            {
                UserName = userName;
                SamlAudience = samlAudience;
                MachineName = machineName;
                DomainName = domainName;
                DnsDomainName = dnsDomainName;
                DeviceInfo = deviceInfo;
                DeviceData = deviceInfo;

                BuildVersion = SrcVersion = GetVersion();
                CitrixVersion = GetVersion();
                CitrixServerName = Environment.MachineName;
            }
        }

        [Serializable]
        public readonly struct EpicAuthenticationResponse
        {
            [JsonProperty("response_code")]
            public int ResponseCode { get; }

            [JsonProperty("response_subcode")]
            public int ResponseSubCode { get; }

            [JsonProperty("SamlAssertion")] //cert with signature
            public string SamlAssertion { get; }

            [JsonProperty("response_text")] //Success/Error
            public string ResponseText { get; }

            [JsonProperty("ID")]
            public string Id { get; }

            /// <summary>
            /// Uses the same response_code, response_subcode and response_text keys as
            /// CommonApiResponse, with ID and SamlAssertion added.
            /// </summary>
            [JsonConstructor]
            public EpicAuthenticationResponse(int responseCode, int responseSubCode, string samlAssertion, string responseText, string id)
            {
                ResponseCode = responseCode;
                ResponseSubCode = responseSubCode;
                SamlAssertion = samlAssertion;
                ResponseText = responseText;
                Id = id;
            }
        }
    }

    /// <summary>
    /// A mutable struct: reading one from a list or a property yields a copy, so setting a field on
    /// it leaves the stored value unchanged until the copy is assigned back.
    /// </summary>
    [Serializable]
    public struct ApiRequest
    {
        public string Username { get; set; }
        public string ApplicationKey { get; set; }
        public string SecretKey { get; set; }
        public string SourceApplication { get; set; }
        public AuthEventType EventType { get; set; }
        public DataModels.DeviceInfoes DeviceInfo { get; set; }
        public List<TransactionData> Transactions { get; set; }
        public string DomainName { get; set; }
        public string CorrelationId { get; set; }
        public string SrcVersion { get; set; }
        public string BuildVersion { get; set; }
        /// <summary>
        /// The UTC prefix is not enforced: a DateTime carries its own Kind, so a local time set
        /// here stays local.
        /// </summary>
        public DateTime UTCRecordDate { get; set; }
        public DateTime UTCUpdatedDate { get; set; }
    }

    /// <summary>
    /// TransactionData is a class, unlike the structs above, so entries in ApiRequest.Transactions
    /// are shared references that can be changed in place.
    /// </summary>
    [Serializable]
    public class TransactionData
    {
        /// <summary>
        /// AuthFactor uses the AuthenticationType enum from System.Security.RightsManagement, not a
        /// type defined by this library.
        /// </summary>
        public System.Security.RightsManagement.AuthenticationType AuthFactor { get; set; }
        public DateTime Time { get; set; }
        public AuthEventType EventType { get; set; }
        public AuthEventStatus EventStatus { get; set; }
        public string Error { get; set; }
        public string ApplicationVersion { get; set; }
        public string SrcInProcess { get; set; }
        public string SourceIP { get; set; }
        public string Data4 { get; set; }
        public string Data5 { get; set; }
        public string DeviceId { get; set; }
    }
}
