/*
 * Four string values sent with a request: application key, secret key, host name and a biometric
 * session id.
 */
namespace Miberen.SDK
{
    public class ApplicationParameters
    {
        public string application_key { get; set; }
        public string secret_key { get; set; }
        public string host_name { get; set; }
        public string biometric_session_id { get; set; }
    }
}
