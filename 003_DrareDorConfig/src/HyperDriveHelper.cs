/*
 * Finds an installed launcher through its registry uninstall entry, runs it as a hidden child
 * process and reads a JSON reply from its standard output. The calls must follow one order:
 * GetInstallLocation fills _installLocation, LaunchApp builds paths from it and stores _process,
 * GetSubspaceUrl reads and parses that process's output into _responseModel, GetSubspaceTopic
 * reads the parsed model, and GetExitCode waits for the process and disposes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using static MibeRen.Epic.Shared.DataModels;
using NLog;

namespace DrareDor.Config
{
    internal class HyperDriveHelper
    {
        private const string _installLocationKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Hyperdrive";
        private const string _installLocationValue = @"InstallLocation";
        private const string _launcherFolder = @"VersionIndependent";
        private const string _launcherAppName = @"Launcher.exe";

        private static readonly Logger _logger = LogManager.GetLogger("sst-hdrvhlpr");
        /// <summary>
        /// Set only by GetSubspaceUrl; GetSubspaceTopic reads it without a null check, so the URL
        /// must be fetched first.
        /// </summary>
        private LauncherResponseModel _responseModel;
        private Process _process;
        private string _installLocation = string.Empty;
        public HyperDriveHelper()
        {
        }

        /// <summary>
        /// Returns true whenever the lookup runs without throwing, even if the key or value is
        /// absent; in that case the null-conditional reads and 'as string' casts leave
        /// _installLocation null, so the result alone does not show whether a location was found.
        /// </summary>
        public bool GetInstallLocation()
        {
            bool result = false;
            if (Environment.Is64BitProcess)
            {
                // 64 bit process, reads the native 64 bit view
                using (RegistryKey hive = Registry.LocalMachine.OpenSubKey(_installLocationKey, false))
                {
                    _installLocation = hive?.GetValue(_installLocationValue) as string;
                    hive?.Close();
                    result = true;
                }
            }
            else
            {
                // 32 bit process, opens the 64 bit view explicitly
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // The explicit 64-bit view keeps a 32-bit process from being redirected to the
                    // WOW6432Node copy of the key, so both branches read the same entry.
                    var subKey = hive.OpenSubKey(_installLocationKey);
                    _installLocation = subKey?.GetValue(_installLocationValue) as string;
                    subKey?.Close();
                    hive.Close();
                    result = true;
                }
            }
            return result;
        }

        public bool LaunchApp(string id, string environment, string logDir)
        {
            try
            {
                // The stored path is joined without adding a separator, so it must already end in
                // one: an InstallLocation of C:\App\ gives C:\App\VersionIndependent\Launcher.exe.
                string workDir = _installLocation + _launcherFolder;
                string launcherFile = workDir + @"\" + _launcherAppName;

                var logDirectory = logDir;
                if (string.IsNullOrEmpty(logDirectory))
                {
                    logDirectory = @"C:\Temp";
                }
                // Quotes are stripped because the directory is wrapped in double quotes in the
                // argument string, and an embedded quote would end that argument early.
                logDirectory = logDirectory.Replace("\"", string.Empty);

                var startInfo = new ProcessStartInfo
                {
                    WorkingDirectory = workDir,
                    FileName = launcherFile,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };

                // With id 42, environment PRD and no log directory, the string starts id=42
                // env=PRD and ends directory="C:\Temp".
                var arguments = "id=" + id + " env=" + environment + @" mode=Auto application=""1;Hyperspace"" flags=""*;*"" verbosity=3 directory=""" + logDirectory + @"""";
                _logger.Trace("args:" + arguments);
                startInfo.Arguments = arguments;
                _process = Process.Start(startInfo);
                // Standard error is drained in the background, so the launcher never blocks on it
                // while standard output is read.
                _process.BeginErrorReadLine();
                _logger.Trace("Started the process");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Exception in LaunchApp");
                return false;
            }
        }

        public string GetSubspaceUrl()
        {
            try
            {
                string output = string.Empty;
                if (_process != null)
                {
                    using (StreamReader reader=_process.StandardOutput)
                    {
                        // ReadToEnd blocks until the launcher closes its standard output, so this
                        // call waits for the whole reply.
                        output = reader.ReadToEnd();
                    }
                }
                _logger.Trace("output:" + output);
                // Any read or parse failure is logged by the catch below and yields an empty
                // string instead of a URL.
                _responseModel = JsonConvert.DeserializeObject<LauncherResponseModel>(output);
                return _responseModel.Url;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in GetSubspaceUrl");
                return string.Empty;
            }
        }

        public string GetSubspaceTopic()
        {
            return _responseModel.Topic;
        }

        /// <summary>
        /// Returns nothing: it blocks until the launcher exits, logs the exit code and disposes the
        /// process, so it belongs after the output has been read.
        /// </summary>
        public void GetExitCode()
        {
            if (_process != null)
            {
                _process.WaitForExit();
                var finalStatus = $"exit code:{_process.ExitCode}";
                _logger.Trace(finalStatus);
                _process.Dispose();
            }
        }
    }
}
