/*
 * Shared response shape: response code, subcode, text and data strings, a biodata string, an id
 * and a SAML assertion; GetUserByRfidResponse extends it.
 */
using Newtonsoft.Json;
using System;

namespace Miberen.SDK
{
    [Serializable]
    public class CommonApiResponse
    {

        public int response_code { get; set; }

        public int response_subcode { get; set; }

        public string response_text { get; set; }

        public string response_data { get; set; }

        public string biodata { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        public string SamlAssertion { get; set; }
    }
}
