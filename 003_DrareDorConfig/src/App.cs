/*
 * Runs either headless configuration from command-line flags or the interactive configuration
 * window. With more than one argument, Main loads the saved configuration and overlays the flag
 * values. If the result passes IsValid, it makes sure there is a current app certificate, loads
 * both certificates into the shared CertificateManager through Initialize, registers a dynamic
 * client ID when none is stored, and saves. With no arguments it opens MainWindow. The static
 * token fields and the certificate manager reference are process-wide state that the client
 * handlers read and write through the getters and setters here.
 */
using MibeRen.Epic.Shared;
using Microsoft.VisualStudio.Threading;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows;
using Application = System.Windows.Application;

namespace DrareDor.Config
{
    public class App : Application
    {
        #region Public Methods

        /// <summary>
        /// Exceptions from creating the context are swallowed, so ContextHelper.JoinableTaskContext
        /// may stay unset.
        /// </summary>
        public static void InitializeJoinableContext()
        {
            try
            {
                ContextHelper.JoinableTaskContext = new JoinableTaskContext();
            }
            catch { }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Overlays flag/value pairs onto the given model and returns it. It returns null when
        /// fewer than 14 arguments are present, when a flag is unknown, or when any exception is
        /// raised.
        /// </summary>
        private static ConfigModel ExtractParams(string[] args, ConfigModel configModel)
        {
            WriteLog($"ExtractParams args: {args.Length}");
            try
            {
                // 14 is seven flags times two. The loop does not require each flag once, so a
                // repeated flag overwrites the earlier value and the unmentioned field keeps its
                // loaded value.
                if (args.Length < 14)
                {
                    WriteLog("ParseServiceUserParams no sufficient parameters available");
                    return null!;
                }
                // Steps by two because even positions hold flags and odd positions hold their
                // values; e.g. args {"-i","abc",...} sets ApplicationId to "abc".
                for (var i = 0; i < args.Length; i += 2)
                {
                    switch (args[i])
                    {
                        case "-i":
                            configModel.ApplicationId = args[i + 1];
                            break;

                        case "-k":
                            configModel.ApplicationKey = args[i + 1];
                            break;

                        case "-u":
                            configModel.ServerUrl = args[i + 1];
                            break;

                        case "-o":
                            configModel.OrganizationId = args[i + 1];
                            break;

                        case "-e":
                            configModel.Environment = args[i + 1];
                            break;

                        case "-c":
                            configModel.ClientId = args[i + 1];
                            break;

                        case "-d":
                            configModel.LogDir = args[i + 1];
                            break;

                        // Any token in a flag position that is not one of the seven flags,
                        // including a value shifted out of place, stops parsing and discards the
                        // whole model.
                        default:
                            WriteLog($"Miberen.Config.App ParseServiceUserParams, invalid parameter found in args");
                            return null!;

                    }
                }
                return configModel;

            }
            catch (Exception e)
            {
                WriteLog($"Exception in ExtractParams {e.Message}");
                return null!;
            }
        }

        /// <summary>
        /// Returns the stored configuration, or null after logging when loading throws.
        /// </summary>
        private static ConfigModel GetExistingConfig()
        {
            try
            {
                return ConfigHelper.LoadConfig();
            }
            catch (Exception e)
            {
                WriteLog($"Exception in GetExistingConfig {e.Message}");
                return null!;
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            InitializeJoinableContext();
            // Only more than one argument takes the headless path; an args array of length one
            // falls through both branches and the process exits.
            if (args != null && args.Length > 1)
            {
                var configModel = GetExistingConfig();
                configModel = ExtractParams(args, configModel!);
                // A null model compares unequal to true, so nothing is saved on a parse failure.
                if (configModel?.IsValid() == true)
                {
                    // A missing or expired certificate is replaced by a new one.
                    if (string.IsNullOrEmpty(configModel.AppCertificate) || CertificateManager.HasCertificateExpired(configModel.AppCertificate))
                    {
                        // The dynamic client was registered with the old certificate's public key,
                        // so its ID is cleared to force a new registration below.
                        configModel.AppCertificate = InstallHelper.CreateAppCertificate();
                        configModel.DynamicClientId = string.Empty;
                    }
                    // Must run before GetDynamicClientId, because the token and registration steps
                    // read both certificates from the manager stored here.
                    Initialize(configModel.AppCertificate);
                    if (string.IsNullOrEmpty(configModel.DynamicClientId))
                    {
                        // An empty result from a failed registration is still saved as is.
                        configModel.DynamicClientId = InstallHelper.GetDynamicClientId(configModel, true);
                    }
                    if (ConfigHelper.SaveConfig(configModel) != true)
                    {
                        WriteLog("Saving Config failed");
                        return;
                    }
                    Trace.TraceInformation($"Config Saved.");
                }
                return;
            }
            //Service config tool
            if (args != null && args.Length == 0)
            {
                App app = new();
                app.Run(new MainWindow());
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteLog(e.ExceptionObject.ToString()!);
        }

        /// <summary>
        /// Logs as an Error event and mirrors the message to Trace.
        /// </summary>
        private static void WriteLog(string message)
        {
            // Writing to the event log requires the "DrareDor" source to exist on the machine.
            using var log = new EventLog { Source = "DrareDor" };
            log.WriteEntry(message, EventLogEntryType.Error);
            Trace.TraceWarning(message);
        }

        /// <summary>
        /// Process-wide state: StaticClientHandler stores the static client token here and reads it
        /// back through the getter.
        /// </summary>
        private static string _staticClToken = string.Empty;
        private static string _dynamicClToken = string.Empty;
        private static CertificateManager? _certificateManager = null!;

        public static string GetStaticClToken()
        {
            return _staticClToken;
        }

        /// <summary>
        /// Null or empty tokens are ignored, so a failed fetch leaves the previous token in place.
        /// </summary>
        public static void SetStaticClToken(string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                _staticClToken = token;
            }
        }

        public static string GetDynamicClToken()
        {
            return _dynamicClToken;
        }

        /// <summary>
        /// Same rule as SetStaticClToken: empty values never overwrite the stored one.
        /// </summary>
        public static void SetDynamicClToken(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                _dynamicClToken = value;
            }
        }

        public static CertificateManager? GetCertificateManager()
        {
            return _certificateManager;
        }

        /// <summary>
        /// Stores the shared singleton, then loads the built-in subspace certificate and the given
        /// base64 PFX app certificate. A failed app-certificate load leaves the manager's previous
        /// app certificate in place.
        /// </summary>
        public static void Initialize(string certificate)
        {
            _certificateManager = CertificateManager.Instance();
            _certificateManager?.LoadSubspaceCertificate();
            _certificateManager?.LoadAppCertificate(certificate);
        }

        #endregion Private Methods
    }
}
