namespace DrareDor.Classes
{
    /// <summary>
    /// Body of the fingerprint key exchange: the SDK's public key and the application's
    /// credentials for the user. The server answers with its shared key and a session id.
    /// </summary>
    public class InitializeFingerRequest
    {
        public string User { get; set; }
        public string ApplicationKey { get; set; }
        public string SecretKey { get; set; }
        public string CompanyHostName { get; set; }
        public string ClientKey { get; set; }
    }
}
