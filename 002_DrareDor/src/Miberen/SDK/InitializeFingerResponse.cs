/*
 * Result of a finger initialization: code, message, shared key and session id; ToString formats
 * all four for display or logging.
 */
namespace Miberen.SDK
{
    public class InitializeFingerResponse
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public string SharedKey { get; set; }

        public string SessionId { get; set; }

        public override string ToString()
        {
            return string.Format("[Code: {0}, Message: {1}, SharedKey: {2}, SessionId: {3}]", Code, Message, SharedKey, SessionId);
        }
    }
}
