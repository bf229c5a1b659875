using System;
using System.Runtime.InteropServices;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// Implicit values run 0 to 8 (the aliases below reuse them), so Unknown is still default(WorkStationLockStates).
    /// </summary>
    public enum WorkStationLockStates
    {
        Unknown,
        Locked,
        Unlocked,
        Secured,
        LoggedOff,
        LoggedOn,
        UnlockedWithDSUser,
        LockProgress,
        UNAUTHORIZED,

        // The same states under the names the agent, the Citrix client and the controllers use.
        Initializing = Unknown,
        Unlock = Unlocked,
        Ready = Unlocked,
        ACTIVE = Unlocked,
        WorkStationUnlockedV1 = Unlocked,
        eWorkstationUnlocked = Unlocked,
        Elevated = UnlockedWithDSUser,
        WorkStationUnlockedV2 = UnlockedWithDSUser,
        eCmdUnlocked = UnlockedWithDSUser,
        LockScreen = Locked,
        WorkStationLocked = Locked,
        WORKSTATION_LOCKED = Locked,
        SECURED = Secured,
        SessionEnded = LoggedOff
    }

    /// <summary>
    /// There is no zero member, so an unset value (default 0) matches no named behaviour.
    /// </summary>
    [Serializable]
    public enum SessionEndBehavior
    {
        Logoff = 1,  // User explicitly requested to log off
        Secure = 2,  // User explicitly requested to secure
        None = 3,    // User did not explicitly request to log off or secure his/her desktop
        DoNothing = 4, // User explicitly asked that session changes be ignored

        LogOut = Logoff,
        LOCK = Secure,
        eLockAction = Secure,
        DEFAULT = None
    }

    /// <summary>
    /// Pack = 1 and field order fix the byte layout the native side reads. Fields must not be
    /// reordered, resized or inserted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct WorkStationInfoNative
    {
        public int Epoch;

        public int State;

        public int SessionEndAction;

        /// <summary>
        /// A struct bool marshals by default as a 4-byte Win32 BOOL, not a single byte.
        /// </summary>
        public bool DiagnosticsEnabled;

        public long Timestamp;

        /// <summary>
        /// SizeConst counts UTF-16 characters, including the terminator: 256 chars is 512 bytes and
        /// holds at most 255 visible characters. The total layout is 4+4+4+4+8+512+128+128+4 = 796
        /// bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string UserName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Domain;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string DnsDomain;

        public int reAuthUponTimeout;

    }
}
