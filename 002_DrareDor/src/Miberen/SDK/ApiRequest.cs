/*
 * Value-type request payload bundling user, company, credential, biometric, card and device
 * details with a transaction list; callers set only the members a call needs, leaving the rest
 * null or zero.
 */
using System.Collections.Generic;

namespace Miberen.SDK
{
    /// <summary>
    /// Being a struct, it is copied on assignment, so changes made to a copy don't reach the
    /// original.
    /// </summary>
    public struct ApiRequest
    {
        public string Username { readonly get; set; }
        public string UserId { readonly get; set; }
        public string CompanyName { readonly get; set; }
        public string CompanyId { readonly get; set; }
        public string UserType { readonly get; set; }
        public string ApplicationKey { readonly get; set; }
        public string SecretKey { readonly get; set; }
        public string Password { readonly get; set; }
        public string grant_type { readonly get; set; }
        public string ClientKey { readonly get; set; }
        public string SessionId { readonly get; set; }
        public string Totp { readonly get; set; }
        public BioRequest BioRequest { readonly get; set; }
        public string FacilityAccessCode { readonly get; set; }
        public string CardId { readonly get; set; }
        public string AuthFactor { readonly get; set; }
        public string SourceApplication { readonly get; set; }

        public int EventType { readonly get; set; }

        public DeviceInfoes DeviceInfo { readonly get; set; }
        /// <summary>
        /// A plain field holding a reference, so every copy of the struct shares one list.
        /// </summary>
        public List<TransactionData> Transactions;
        public string HostName;
        public string DomainName {  readonly get; set; }
    }
}
