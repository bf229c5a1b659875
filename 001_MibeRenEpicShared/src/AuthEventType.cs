using System;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// Values are explicit and not contiguous. Serialized data carries the number, so renumbering
    /// changes what stored or sent events mean.
    /// </summary>
    [Serializable]
    public enum AuthEventType
    {
        Login = 1,
        ConfirmIdentity = 2,
        PasswordLess = 20,
        TWOFALogin = 21,
        DocumentSigning = 22,
        EmailSigning= 23,
        SESSIONLOCK = 53,
        SYSTEMSIGNOUT = 54,
        SYSTEMRESTART = 55,
        SYSTEMSHUTDOWN = 56,
        SESSIONUNLOCK = 57,
        SESSIONLOGON = 58,
        SESSIONLOGOFF = 59,
        SYSTEMINUSE = 92,
        SessionAlive = 101,
        LoginEvent = 102,

        RpaLogin = 201,
        RFIDLOCK = 211,
        RFIDEnrollFail = 160,
        SystemLockedByInactivity = 172,
        SystemLockedByHotKey = 189,
        EPICSSO = 229,  // Epic IdP-Initiated SSO
        EpicWorkstationLogin = 230,
    }

    /// <summary>
    /// Carried as a number in transactions: 1 for success, 0 for failure.
    /// </summary>
    [Serializable]
    public enum AuthEventStatus
    {
        Failure = 0,
        Success = 1
    }

    /// <summary>
    /// The server's response_code values; 1 is the only success.
    /// </summary>
    public static class VerifyAuthenticateStatusResponse
    {
        public enum ResponseCode
        {
            Success = 1
        }
    }
}
