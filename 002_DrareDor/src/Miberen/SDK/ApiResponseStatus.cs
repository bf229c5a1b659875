/*
 * Response holder for a server public key string and a session key string.
 */
using Newtonsoft.Json.Converters;

using Newtonsoft.Json;
namespace Miberen.SDK
{
    public class ApiResponseStatus
    {
        public string ServerPublicKey { get; set; }
        public string SessionKey { get; set; }

    }
}
