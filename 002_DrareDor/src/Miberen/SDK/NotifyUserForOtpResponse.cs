/*
 * Response to an OTP notification: code, subcode, text and a send_notification string.
 */
namespace Miberen.SDK
{
    public class NotifyUserForOtpResponse
    {
        public int response_code { get; set; }

        public int response_subcode { get; set; }

        public string response_text { get; set; }

        public string send_notification { get; set; }
    }

}
