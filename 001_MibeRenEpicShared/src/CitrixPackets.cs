using System.Runtime.InteropServices;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// Commands on the Citrix virtual channels CFYAUTH and AXSTAT. The numbers travel in every
    /// request header, so the client-side peer must use the same values.
    /// </summary>
    public enum CitrixCommands
    {
        AuthRFID = 1,
        CITRIX_CMD_LOGON_REQUEST,
        CITRIX_CMD_UNLOCK_STATE,
        CITRIX_CMD_GET_WORKSTATION_STATE,
        CITRIX_CMD_GET_WORKSTATION_STATE_RESPONSE,
        CITRIX_CMD_SET_WORKSTATION_STATE,
        CITRIX_CMD_SET_WORKSTATION_STATE_EX,
        CITRIX_CMD_SET_WORKSTATION_STATE_EX_V2,
        CITRIX_CMD_WAIT_FOR_LOCK,
        CITRIX_CMD_WAIT_FOR_UNLOCK,
        CITRIX_CMD_IS_DEVICE_CONNECTED,
        CITRIX_CMD_ENABLE_TAP_TO_LOGOFF,
        CITRIX_CMD_GET_RFID,
        CITRIX_CMD_START_RFID_MONITORING,
        CITRIX_CMD_CANCEL_RFID_MONITORING,
        CITRIX_CMD_WAIT_FOR_STATUS_CHANGE,
        CITRIX_CMD_NOTIFY_LOGIN_RESULT
    }

    // Packet layouts: sequential, Pack = 1, little-endian as written by Marshal. Every int, uint,
    // enum and BOOL is 4 bytes; byte arrays are fixed, zero-padded UTF-8. Requests start with the
    // command and the magic number; PayloadSize counts the whole packet, header included.

    /// <summary>
    /// 25 bytes, then the UTF-16 strings of the three lengths back to back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AuthRequestPacket
    {
        public CitrixCommands Command;
        public uint MagicNo;
        public uint PayloadSize;
        public int StringParam1Length;
        public int StringParam2Length;
        public int StringParam3Length;
        public byte ReAuth;
    }

    /// <summary>
    /// 8 bytes, then a UTF-16 user name of UserNameLength bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AuthRfidResponsePacket
    {
        public int Status;
        public int UserNameLength;
    }

    /// <summary>
    /// 20 bytes, then the UTF-8 SAML audience of SamlAudienceSize bytes and one spare byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LogonRequestPacket
    {
        public CitrixCommands Command;
        public int MagicNo;
        public uint SamlAudienceSize;
        public uint UserNameSize;
        public uint PayloadSize;
    }

    /// <summary>
    /// LogonRequestPacket plus the server's machine name and IP address: 340 bytes, then the
    /// audience as above.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LogonRequestV2Packet
    {
        public CitrixCommands Command;
        public int MagicNo;
        public uint SamlAudienceSize;
        public uint UserNameSize;
        public uint PayloadSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] MachineName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] IpAddress;
    }

    /// <summary>
    /// 8 bytes, then the base64 assertion as NUL-terminated ANSI; the user name follows at
    /// header + SamlAssertionSize + 1, NUL-terminated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LogonResponsePacket
    {
        public uint SamlAssertionSize;
        public uint UserNameSize;
    }

    /// <summary>
    /// The header-only request of the query commands: 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UnlockRequestPacket
    {
        public CitrixCommands Command;
        public int MagicNo;
        public uint PayloadSize;
    }

    /// <summary>
    /// 4 bytes; 0 means yes for the wait and device queries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UnlockResponsePacket
    {
        public int Status;
    }

    /// <summary>
    /// 24 bytes. State carries the lock state, the tap-to-logoff flag or the epoch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SetWorkStationStateRequestPacket
    {
        public int Command;
        public int State;
        public int MagicNo;
        public int PayloadSize;
        public int Lock;
        public int SlingShotMode;
    }

    /// <summary>
    /// 336 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NotifyLoginResultRequestPacket
    {
        public int Command;
        public bool Result;
        public int MagicNo;
        public int ResultCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] MachineName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] IpAddress;
    }

    /// <summary>
    /// 472 bytes: the workstation reading of GET_WORKSTATION_STATE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GetWorkStationStateV1ResponsePacket
    {
        public int Command;
        public int State;
        public int SessionEndAction;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] UserName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Domain;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Timestamp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] DnsDomain;
        public int DiagnosticsEnabled;
        public int Version;
        public int ReAuthUponTimeout;
    }

    /// <summary>
    /// 260 bytes: GET_RFID's answer; State 0 means UserName holds the badge data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GetWorkStationStateResponsePacket
    {
        public int State;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] UserName;
    }

    /// <summary>
    /// 420 bytes: WAIT_FOR_STATUS_CHANGE's answer; Timestamp is DateTime.ToBinary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WaitForStatusChangeResponsePacket
    {
        public int Command;
        public int State;
        public int SessionEndAction;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] UserName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Domain;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] DnsDomain;
        public long Timestamp;
        public int DiagnosticsEnabled;
        public int Epoch;
        public int Version;
        public int ReAuthUponTimeout;
    }
}
