/*
 * Carries four login strings, named in lowercase unlike the other models.
 */
namespace DrareDor.Models
{
    public class loginRequest
    {
        public string username { get; set; }
        public string password { get; set; }
        public string terminalId { get; set; }
        public string clientKey { get; set; }
    }
}
