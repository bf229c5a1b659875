/*
 * Plain request shapes that carry user, company, credential, session, device and location fields
 * into API calls. They hold no logic, so every value comes from whoever fills them in.
 */
using System.Collections.Generic;

namespace Miberen.SDK
{
    /// <summary>
    /// Because this is a struct, a copy gets its own strings and numbers but shares the same
    /// Transactions list and BioRequest list, so editing a list through one copy shows in the
    /// other.
    /// </summary>
    public struct ApiRequest1
    {
        public string Username { get; set; }
        public string UserId { get; set; }
        public string CompanyName { get; set; }
        public string CompanyId { get; set; }
        public string UserType { get; set; }
        public string ApplicationKey { get; set; }
        public string SecretKey { get; set; }
        public string Password { get; set; }
        public string grant_type { get; set; }
        public string ClientKey { get; set; }
        public string SessionId { get; set; }
        public string Totp { get; set; }
        public UserGeographics UserGeographics { get; set; }
        public BioRequest BioRequest { get; set; }
        public string FacilityAccessCode { get; set; }
        public string CardId { get; set; }
        public string AuthFactor { get; set; }
        public string SourceApplication { get; set; }
        /// <summary>
        /// EventType defaults to zero when left unset.
        /// </summary>
        public int EventType { get; set; }
        public DeviceInfoes DeviceInfo { get; set; }
        public List<TransactionData> Transactions { get; set; }
        public string HostName { get; set; }
        public bool IsDelegatedAccess { get; set; }
    }
    public struct UserGeographics
    {
        public string Ip { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string State { get; set; }
    }
    public struct BioRequest
    {
        public List<int> bioIndex { get; set; }
    }
    /// <summary>
    /// ConfigRequest repeats the application key, secret key, client key and host name fields of
    /// ApiRequest1 for configuration calls.
    /// </summary>
    public struct ConfigRequest
    {
        public string User { get; set; }
        public string ApplicationKey { get; set; }
        public string SecretKey { get; set; }
        public string CompanyHostName { get; set; }
        public string ClientKey { get; set; }
        public string SAMLAudience { get; set; }
    }
}
