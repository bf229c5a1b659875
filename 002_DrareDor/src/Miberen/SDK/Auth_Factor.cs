/*
 * Fourteen per-factor flags, the same set as PolicyAuthFactor but with snake_case names; each
 * defaults to false, so a factor missing from the data reads as off.
 */
namespace Miberen.SDK
{
    public class Auth_Factor
    {
        public bool face { get; set; }
        public bool palm_push { get; set; }
        public bool palm { get; set; }
        public bool face_push { get; set; }
        public bool push { get; set; }
        public bool totp { get; set; }
        public bool sms { get; set; }
        public bool call { get; set; }
        public bool finger { get; set; }
        public bool rfid { get; set; }
        public bool password { get; set; }
        public bool hardware_token { get; set; }
        public bool software_token { get; set; }
        public bool ble { get; set; }
    }
}
