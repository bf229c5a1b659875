/*
 * Holds one shared WorkStationInfo reading and a separate LocalStates value behind a single lock.
 * Callers get the object through GetInstance, then read copies through GetState and change single
 * parts in place through the setters, from any thread.
 */
using NLog;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// The process-wide record of the last workstation reading and of where authentication stands
    /// locally. Every member locks, since the poll loop, the hub and the host's calls run on
    /// different threads.
    /// </summary>
    public class LocalStateManager
    {
        static readonly Logger _logger = LogManager.GetLogger("cscrpt-lclstmgr");
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// It is guarded by _instanceLock, not _lock, so fetching the instance never waits on a
        /// state update.
        /// </summary>
        private static LocalStateManager _instance;

        private readonly object _lock = new object();
        /// <summary>
        /// Until the first UpdateState this is default(WorkStationInfo): null strings,
        /// ReAuthUponTimeout false, and Version 0 rather than WorkStationInfoVersion.Default.
        /// </summary>
        private WorkStationInfo _state;
        private LocalStates _localState = LocalStates.None;

        public enum LocalStates
        {
            None,
            Unknown,
            LoggedIn,
            LoggedOut,
            LoggedOutHibernated,
            NotLoggedIn,
            LockScreen,
            LoggingOut,
            LoggedOff,
            Secured,
            WorkStationLoggedOff,
            Terminated,
            Asynchronous,
            AwaitingAuthentication,
            AuthValidated,
            AuthNotValidated,
            ACTIVE,
            ACTIVENOTVERIFIED,
            CTXDISCONNECTED
        }

        private LocalStateManager()
        {
        }

        /// <summary>
        /// Created on first use, so callers always get the one instance.
        /// </summary>
        public static LocalStateManager GetInstance()
        {
            lock (_instanceLock)
            {
                return _instance ?? (_instance = new LocalStateManager());
            }
        }

        public WorkStationInfo GetState()
        {
            lock (_lock)
            {
                // WorkStationInfo is a struct, so the caller gets a copy, and changing that copy
                // does nothing here until it is passed back through UpdateState.
                return _state;
            }
        }

        public void UpdateState(WorkStationInfo state)
        {
            lock (_lock)
            {
                // The log line is written before the assignment, so the trace shows the old and
                // new lock state together.
                _logger.Trace($"UpdateState: {_state.State} -> {state.State} user:{state.UserName}");
                _state = state;
            }
        }

        public void SetWorkStationLockState(WorkStationLockStates state)
        {
            lock (_lock)
            {
                // _state is a field, so this changes the stored reading in place and keeps its
                // user, domain and other values.
                _state.State = state;
            }
        }

        public LocalStates GetLocalState()
        {
            lock (_lock)
            {
                return _localState;
            }
        }

        public void SetLocalState(LocalStates state)
        {
            lock (_lock)
            {
                _logger.Trace($"SetLocalState: {_localState} -> {state}");
                _localState = state;
            }
        }

        public bool ReAuthUponTimeout
        {
            get
            {
                lock (_lock)
                {
                    return _state.ReAuthUponTimeout;
                }
            }
        }

        public void UpdateReAuth(bool reAuthUponTimeout)
        {
            lock (_lock)
            {
                _state.ReAuthUponTimeout = reAuthUponTimeout;
            }
        }

        public string GetUserName()
        {
            // Each of these getters takes its own copy, so reading the user name and then the
            // domain can mix two readings if an update lands in between.
            return GetState().UserName;
        }

        public string GetDomain()
        {
            return GetState().Domain;
        }

        public string GetDnsDomain()
        {
            return GetState().DnsDomain;
        }
    }
}
