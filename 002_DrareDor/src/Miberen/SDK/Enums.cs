/*
 * Numeric codes shared by the SDK and API layers. Several start at 1 or skip values, so stored or
 * sent values rely on the explicit numbers, not on member order.
 */
namespace Miberen.SDK
{
    public enum EpcsAction
    {
        NoAction,
        BioMetric = 10,
        OTP = 20,
    }
    public enum SessionEndAction
    {
        None,
        Lockout,
        Logoff,
        Lockscreen
    }
    public enum ProcessType
    {
        Enroll = 1,
        Verify = 2,
        Delete = 3,
    }
    public enum Status
    {
        Ok,
        Error,
        RequestTimeout
    }
    public enum AuthEventStatus { Success = 1, Fail = 0 }
    public enum AuthEventType { PasswordLess = 20, TWOFALogin = 21, DocumentSigning = 22, EmailSigning = 23 }
    /// <summary>
    /// Palm is 3 here but 4 in AuthenticationType, so a value cast from one enum to the other
    /// changes meaning.
    /// </summary>
    public enum AuthenticationId
    {
        Finger = 1,
        Face = 2,
        Palm = 3
    }
}

namespace Miberen.API
{
    public enum AuthErrorCodes
    {
        Generic, Mismatch, Fault, Unknown, Cancel
    }

    public enum AuthenticationType
    {
        Finger = 1,
        Face = 2,
        PalmPush = 3,
        Palm = 4,
        FacePush = 5,
        Push = 6,
        TOTP = 7,
        /// <summary>
        /// Otp aliases 7, so ToString on 7 may print either TOTP or Otp.
        /// </summary>
        Otp = TOTP,
        RFID = 10,
        SMS = 11,
        Call = 12,
        Password = 13,
        EnrollPalm = 14,
        EnrollFace = 15,
        HandsFreeAuth = 16,
    }
}
