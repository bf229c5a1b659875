/*
 * Finds where the launcher is installed, runs it hidden, and reads its JSON output to get a URL
 * and a topic. The install folder comes from the HKLM uninstall key. Launcher.exe is started from
 * the VersionIndependent subfolder with fixed arguments and redirected output, and its whole
 * standard output is parsed into LauncherResponseModel. Calls must come in order:
 * GetInstallLocation, then LaunchApp, then GetSubspaceUrl, which fills the model that
 * GetSubspaceTopic reads, then GetExitCode, which waits for the process and disposes it.
 */
using System;
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.DataModels;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System.Diagnostics;
using System.IO;

namespace DrareDor.SubSpace
{
    internal class HyperDriveHelper
    {
        /// <summary>
        /// Starts as a default model, so GetSubspaceTopic called before GetSubspaceUrl returns the
        /// default Topic.
        /// </summary>
        private LauncherResponseModel _responseModel = new LauncherResponseModel();
        //reg path of hyperdrive
        private const string _installLocationKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Hyperdrive";

        //reg key for install path
        private const string _installLocationValue = "InstallLocation";
        //folder under which the launcher runs.
        private const string _launcherFolder = "VersionIndependent";

        //launcher application name
        private const string _launcherAppName = "Launcher.exe";

        /// <summary>
        /// install location
        /// </summary>
        private string _installLocation = string.Empty;

        /// <summary>
        /// process id
        /// </summary>
        private Process _process = null;

        /// <summary>
        /// get the install path
        /// </summary>
        /// <returns></returns>
        public bool GetInstallLocation()
        {
            bool success = false;
            // A 64-bit process reads HKLM directly. A 32-bit process opens the 64-bit registry
            // view on purpose, so both read the 64-bit key and not the redirected 32-bit copy.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(_installLocationKey))
                {
                    // The as cast gives null when the value is missing or is not a string. Success
                    // depends only on the key existing, so it can be true while the location is
                    // null.
                    _installLocation = registryKey?.GetValue(_installLocationValue) as string;
                    registryKey?.Close();
                    success = registryKey != null;
                }
            }
            else
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    var registryKey = baseKey.OpenSubKey(_installLocationKey);
                    _installLocation = registryKey?.GetValue(_installLocationValue) as string;
                    registryKey?.Close();
                    baseKey.Close();
                    success = registryKey != null;
                }
            }

            return success;
        }

        /// <summary>
        /// launches launcher.exe
        /// </summary>
        /// <param name="id"></param>
        /// <param name="environment"></param>
        /// <returns></returns>
        public bool LaunchApp(string id, string environment)
        {
            // Joined without a separator, so the stored location must end with a backslash. For
            // example, a location ending in "\Hyperdrive\" gives
            // "...\Hyperdrive\VersionIndependent\Launcher.exe".
            var dir = _installLocation + _launcherFolder;

            var file = dir + "\\" + _launcherAppName;

            var psi = new ProcessStartInfo()
            {
                WorkingDirectory = dir,
                FileName = file,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };

            // id and environment go in without quotes, so each must contain no spaces to stay a
            // single argument. The mode, application, flags, verbosity and output directory are
            // fixed.
            var args = "id=" + id + 
                        " env=" + environment + 
                        " mode=Auto application=\"1;Hyperspace\" flags=\"*;*\" verbosity=3 directory=\"C:\\temp\"";

            psi.Arguments = args;

            // Output is redirected so GetSubspaceUrl can read it later, which requires
            // UseShellExecute to be false.
            _process = Process.Start(psi);
            // Standard error is drained in the background, so the launcher never blocks on it
            // while standard output is read.
            _process?.BeginErrorReadLine();
            _logger.Trace("Started the process");

            // Always returns true. If the process cannot start, the caller sees an exception from
            // Process.Start, not a false result.
            return true;
        }

        /// <summary>
        /// reads the standout and gets parsed by newtonsoft
        /// </summary>
        /// <returns></returns>
        public string GetSubspaceUrl()
        {
            // With no started process the output stays empty and goes to the deserializer as "".
            var output = string.Empty;
            if (_process != null)
            {
                using (StreamReader outputReader = _process.StandardOutput)
                {
                    // ReadToEnd blocks until the launcher closes its output. Disposing the reader
                    // then closes the stream, so the output can be read only once.
                    output = outputReader.ReadToEnd();
                }
            }

            _logger.Trace("output:" + output);

            // Empty output deserializes to null, and ?? swaps in a default model, so Url and Topic
            // then hold their default values.
            _responseModel = JsonConvert.DeserializeObject<LauncherResponseModel?>(output) ?? default;

            return _responseModel.Url;
        }

        public string GetSubspaceTopic()
        {
            // Valid only after GetSubspaceUrl has filled the model.
            return _responseModel.Topic;
        }

        /// <summary>
        /// exit code to validate its success
        /// </summary>
        public void GetExitCode()
        {
            if (_process != null)
            {
                // Blocks until the launcher exits and logs the exit code. The process is disposed,
                // but the field still holds it afterwards.
                _process.WaitForExit();

                var message = string.Format("exit code:{0}", _process.ExitCode);
                _logger.Trace(message);
                _process.Dispose();
            }
        }

        /// <summary>
        /// logger for the class
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger("sst-hdrvhlpr");
    }
}
