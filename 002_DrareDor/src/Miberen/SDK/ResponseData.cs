/*
 * Response user data. UserName maps to Username only under System.Text.Json, and Id maps to id
 * only under Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Miberen.SDK
{
    public class ResponseData
    {
        [JsonPropertyName("Username")]
        public string UserName { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        public string SamlAssertion { get; set; }
        public string UserPrincipalName { get; set; }
    }
}
