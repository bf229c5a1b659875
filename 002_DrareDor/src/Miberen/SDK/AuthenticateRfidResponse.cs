/*
 * Response shapes for an RFID authentication.
 */
using Newtonsoft.Json;
using System;

namespace Miberen.SDK
{
    [Serializable]
    public class AuthenticateRfidResponseData
    {
        public string UserName { get; set; }
        public string UniqueUserId { get; set; }
        public string userPrincipalName { get; set; }
    }

    [Serializable]
    public class AuthenticateRfidResponse
    {
        public int response_code { get; set; }

        public int response_subcode { get; set; }

        /// <summary>
        /// Carried as a raw string; AuthenticateRfidResponseData is declared separately and nothing
        /// here links the two.
        /// </summary>
        public string response_data { get; set; }
        /// <summary>
        /// Newtonsoft reads and writes this under the JSON name id.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        public string SamlAssertion { get; set; }
    }
}
