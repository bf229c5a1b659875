/*
 * Ten string constants naming authentication factors, each equal to its own name; being const,
 * their values are copied into calling code at compile time.
 */
namespace Miberen.SDK
{
    public class Last_Selected_AuthFactor
    {
        public const string Face = "Face";
        public const string Finger = "Finger";
        public const string RFID = "RFID";
        public const string Push = "Push";
        public const string FacePush = "FacePush";
        public const string PalmPush = "PalmPush";
        public const string Call = "Call";
        public const string SMS = "SMS";
        public const string Password = "Password";
        public const string Palm = "Palm";
    }
}
