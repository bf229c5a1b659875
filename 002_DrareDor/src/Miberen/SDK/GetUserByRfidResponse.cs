/*
 * Lookup of a user by RFID: a request with an authentication id, and a response adding structured
 * user data to CommonApiResponse.
 */
namespace Miberen.SDK
{
    using Newtonsoft.Json;
    using System;

    [Serializable]
    public class GetUserByRfidRequest
    {
        public string authentication_id { get; set; }

    }

    [Serializable]
    public class RfidResponseData
    {
        public string Username { get; set; }
        public string DomainName { get; set; }
        public string UniqueUserid { get; set; }
        public string UserPrincipalName { get; set; }
        public string UserEmail { get; set; }

    }

    [Serializable]
    public class GetUserByRfidResponse : CommonApiResponse
    {
        /// <summary>
        /// Hides the base string response_data; through a CommonApiResponse reference, the base
        /// string is seen instead.
        /// </summary>
        public new RfidResponseData response_data { get; set; }
        public string Username { get; set; }
        public string UniqueUserid { get; set; }
    }
}
