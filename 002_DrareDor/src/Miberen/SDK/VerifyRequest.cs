/*
 * Groups the session key, application credentials, client key, user name and raw composite bytes
 * for a verify call; copies of this struct share one CompositeData array.
 */
namespace Miberen.SDK
{
    public struct VerifyRequest
    {
        public string SessionKey { get; set; }
        public string ApplicationKey { get; set; }
        public string SecretKey { get; set; }
        public string CompanyHostName { get; set; }
        public string ClientKey { get; set; }
        public byte[] CompositeData { get; set; }
        public string UserName { get; set; }
    }
}
