/*
 * Authentication response: correlation id, codes, text, push type, biometric bytes, SAML assertion
 * and id.
 */
using Newtonsoft.Json;

namespace Miberen.SDK
{
    public class authenticateResponse
    {
        public string correlation_id { get; set; }

        public int response_code { get; set; }

        public int response_subcode { get; set; }

        public string response_text { get; set; }

        public string push_type { get; set; }

        /// <summary>
        /// A byte array here, unlike the string biodata in CommonApiResponse; Newtonsoft treats
        /// byte arrays as base64 text.
        /// </summary>
        public byte[] biodata { get; set; }
        public string SamlAssertion { get; set; }
        [JsonProperty("id")] public string Id { get; set; }
    }
}
