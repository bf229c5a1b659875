namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// One reading of the workstation: lock state, who is signed in and how the session ends.
    /// A struct, so a copy can be changed and stored back without touching the stored one.
    /// Version 2 marks data from the current agent or client, 1 from a legacy one.
    /// </summary>
    public struct WorkStationInfo
    {
        public WorkStationLockStates State { get; set; }
        public SessionEndBehavior SessionEndAction { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string Timestamp { get; set; }
        public string DnsDomain { get; set; }
        public bool DiagnosticsEnabled { get; set; }
        public int Epoch { get; set; }
        public int Version { get; set; }
        public bool ReAuthUponTimeout { get; set; }

        public WorkStationInfo(WorkStationLockStates state, SessionEndBehavior sessionEndAction, string userName, string domain, string timestamp, string dnsDomain,
            bool diagnosticsEnabled, int epoch = 0, int version = WorkStationInfoVersion.Default, bool reAuthUponTimeout = false)
        {
            State = state;
            SessionEndAction = sessionEndAction;
            UserName = userName;
            Domain = domain;
            Timestamp = timestamp;
            DnsDomain = dnsDomain;
            DiagnosticsEnabled = diagnosticsEnabled;
            Epoch = epoch;
            Version = version;
            ReAuthUponTimeout = reAuthUponTimeout;
        }
    }

    /// <summary>
    /// The version a WorkStationInfo carries when nothing older is in play.
    /// </summary>
    public static class WorkStationInfoVersion
    {
        public const int Default = 2;
    }
}
