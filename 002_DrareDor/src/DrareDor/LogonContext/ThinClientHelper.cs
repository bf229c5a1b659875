/*
 * Detects the remote session kind: Citrix through a session-type query refined by SESSIONNAME, and
 * VMware through the ViewClient_Client_ID environment variable. IsVMWare is fixed at type
 * initialization, while IsCitrix probes once and caches the answer; MockCitrix forces a Citrix
 * answer.
 */
using System;


namespace DrareDor.LogonContext
{
    public static class ThinClientHelper
    {
        static NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();

        public static bool MockCitrix { get; set; } = false;

        public static bool IsVMWare { get; } = IsInVMWare();

        /// <summary>
        /// -1 means not yet probed; IsCitrix sets it on the first call, so later calls return the
        /// cached _isIcaSession.
        /// </summary>
        static int _sessionType = -1;
        static bool _isIcaSession = false;

        public static bool IsCitrix()
        {
            try
            {
                if (MockCitrix)
                {
                    return true;
                }
                if (_sessionType == -1)
                {
                    _sessionType = MibeRen.Epic.Shared.WinFrameApi.GetSessionType();

                    string loginfo = $"sessionType {_sessionType}";
                    log.Info(loginfo);

                    // citrix
                    if (_sessionType == 1)
                    {
                        _isIcaSession = true;
                    }

                    // citrix on Win10
                    if (_sessionType > 1)
                    {
                        // Session types above 1 count as Citrix only when SESSIONNAME contains
                        // "ica" in any letter case. A missing variable throws, and the catch
                        // returns false; because _sessionType is already set by then, later calls
                        // also give false.
                        string sessName = Environment.GetEnvironmentVariable("SESSIONNAME");
                        if (sessName.ToLower().Contains("ica"))
                        {
                            _isIcaSession = true;
                        }
                    }
                }
                return _isIcaSession;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsInVMWare()
        {
            try
            {
                // Any non-empty value marks a VMware session.
                string clientId = Environment.GetEnvironmentVariable("ViewClient_Client_ID");
                if (string.IsNullOrEmpty(clientId))
                {
                    return false;
                }

                string info = "VMWare session " + clientId;
                log.Trace(info);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
