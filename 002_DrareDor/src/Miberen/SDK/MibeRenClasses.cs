/*
 * Plain data types for JSON exchange: a biometric response object and an authentication request
 * struct. Newtonsoft.Json attributes map snake_case keys onto the properties, and properties
 * without an attribute keep their own names as keys.
 */
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace Miberen.SDK
{
    public class BiometricResponse
    {
        [JsonProperty("correlation_id")]
        public string CorrelationId { get; set; }

        /// <summary>
        /// Both attributes are here so the field maps to "response_code" under Newtonsoft.Json or
        /// System.Text.Json. The other attributed fields get snake_case names only under
        /// Newtonsoft.Json.
        /// </summary>
        [JsonPropertyName("response_code")]
        [JsonProperty("response_code")]
        public int ResponseCode { get; set; }

        [JsonProperty("response_subcode")]
        public int ResponseSubcode { get; set; }

        [JsonProperty("response_text")]
        public string ResponseText { get; set; }

        [JsonProperty("push_type")]
        public string PushType { get; set; }

        [JsonProperty("biodata")]
        public string BioData { get; set; }

        /// <summary>
        /// With no attribute, Newtonsoft.Json matches this key by property name.
        /// </summary>
        public string BioImage { get; set; }

        public string Template { get; set; }

        public string Template1 { get; set; }

        public string response_data { get; set; }

        public string BioTypeId { get; set; }

        public string BioScore { get; set; }

        public string SamlAssertion { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    [Serializable]
    public struct EpicAuthenticateRequest
    {
        [Newtonsoft.Json.JsonProperty("user_name")]
        public string UserName { get; set; }
        public string SamlAudience { get; set; }
        public string MachineName { get; set; }
        public string DomainName { get; set; }
        public string DnsDomainName { get; set; }
    }

}
