/*
 * Drives dynamic client registration for the headless configuration path. GetDynamicClientId uses
 * HyperDriveHelper to locate and launch the installed app and read the subspace URL from it. It
 * then obtains a static access token and registers a dynamic client through DynamicClientHandler,
 * returning an empty string if any step fails. Afterwards it terminates every running process
 * whose name contains "hyperdrive" in any letter case. CreateAppCertificate only forwards to the
 * shared CertificateManager.
 */
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.DataModels;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace DrareDor.Config
{
    internal static class InstallHelper
    {
        #region Public Methods

        public static string CreateAppCertificate()
        {
            var certificateManager = CertificateManager.Instance();
            return certificateManager.CreateAppCertificate();
        }

        private static async Task<string> RegisterDynamicClientAsync(string url, string clientId, string accessToken, CancellationToken token)
        {
            var dynamicClientHandler = new DynamicClientHandler(url, clientId, accessToken, token);
            if (await dynamicClientHandler.RegisterDynamicClientAsync())
            {
                return dynamicClientHandler.ClientId!;
            }
            return string.Empty;
        }

        /// <summary>
        /// With register false an existing ID is reused. With true, which is what App passes, a new
        /// registration always runs.
        /// </summary>
        public static string GetDynamicClientId(ConfigModel configModel, bool register)
        {
            if (!string.IsNullOrEmpty(configModel.DynamicClientId) && !register)
            {
                WriteLog($"GetDynamicClientId returning existing dynamic client id");
                return configModel.DynamicClientId;
            }
            WriteLog($"GetDynamicClientId registering new dynamic client id");
            var hyperDriveHelper = new HyperDriveHelper();
            var dynamicClientId = string.Empty;

            // Each step gates the next, and a failure at any of them leaves the result empty.
            if (hyperDriveHelper.GetInstallLocation())
            {
                if (hyperDriveHelper.LaunchApp(configModel.OrganizationId!, configModel.Environment!, configModel.LogDir!))
                {
                    var url = hyperDriveHelper.GetSubspaceUrl();
                    hyperDriveHelper.GetExitCode();
                    //Get static client configuration
                    var staticHandler = new StaticClientHandler(url, configModel, default!);
                    var accessToken = staticHandler.GetAccessToken();
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // Task.Run moves the async registration onto the thread pool, so blocking
                        // on GetResult does not wait on the caller's synchronization context. The
                        // default token never cancels.
                        dynamicClientId = Task.Run(() => RegisterDynamicClientAsync(url, staticHandler.GetClientId(), accessToken, default!)).GetAwaiter().GetResult();
                    }
                }
            }
            // Runs on every path out of the method, whether registration succeeded or not.
            KillHyperDrive();
            return dynamicClientId!;
        }

        private static void KillHyperDrive()
        {
            try
            {
                var runningProcesses = Process.GetProcesses().ToList();
                foreach (var runningProcess in runningProcesses)
                {
                    if (!string.IsNullOrEmpty(runningProcess.ProcessName))
                    {
                        // This is a case-insensitive substring match, so any process with
                        // "hyperdrive" anywhere in its name is terminated, not only the one
                        // launched above.
                        if (runningProcess.ProcessName.ToLower().Contains("Hyperdrive".ToLower()))
                        {
                            // A process whose handle cannot be opened is skipped, not the rest.
                            try
                            {
                                NativeMethods.KillProcess(runningProcess.Handle);
                            }
                            catch (Exception)
                            { }
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        #endregion Public Methods

        /// <summary>
        /// Unlike App.WriteLog, this writes Information entries.
        /// </summary>
        private static void WriteLog(string message)
        {
            using var log = new EventLog { Source = "DrareDor" };
            log.WriteEntry(message, EventLogEntryType.Information);
            Trace.TraceWarning(message);
        }
    }


    static class NativeMethods
    {
        /// <summary>
        /// Terminates by process handle with exit code 0. The Win32 call returns false on failure,
        /// and KillProcess also maps exceptions to false.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(nint handleProcess, uint exitCode);
        public static bool KillProcess(nint handle)
        {
            try
            {
                return TerminateProcess(handle, 0);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
