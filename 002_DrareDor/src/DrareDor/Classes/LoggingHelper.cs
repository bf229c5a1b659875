/*
 * Sets up NLog for the process. Configure builds a configuration with two rules and installs it
 * globally: Info and above go to a rolling file under the local application data folder, or Trace
 * and above when the EPCS-ENABLE-TRACE variable exists, and Warn and above go to the Windows
 * Application event log. ReconfigureLoggers later rewrites the level range of every installed rule
 * and pushes the change to loggers that already exist. Dispose shuts NLog down.
 */
using Miberen.SDK;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Diagnostics;

namespace DrareDor.Classes
{
    public sealed class LoggingHelper : IDisposable
    {
        public void Dispose()
        {
            LogManager.Shutdown();
        }
        internal void Configure()
        {
            LoggingConfiguration loggingConfig = new LoggingConfiguration();
            // The file is archived once it grows past 1000000 bytes, and at most 10 archives are
            // kept.
            FileTarget fileTarget = new FileTarget
            {
                FileName = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\miberen\DrareDor.log"),
                ArchiveAboveSize = 1000000,
                ArchiveDateFormat = "yyyyMMdd",
                ArchiveFileName = "log.{#}.txt",
                Layout = "${longdate}|${level}|${callsite}|${message}  ${exception:format=toString}",
                CreateDirs = true,
                AutoFlush = true,
                MaxArchiveFiles = 10
            };
            
            LogLevel logLevel = LogLevel.Info;
            // Only the variable's presence matters here, not its value.
            if (Environment.GetEnvironmentVariable("EPCS-ENABLE-TRACE") != null)
            {
                logLevel = LogLevel.Trace;
            }
            loggingConfig.AddRule(logLevel, LogLevel.Fatal, fileTarget, "*");

            EventLogTarget eventLogTarget = new EventLogTarget
            {
                Name = "eventLogTarget",
                Log = "Application",
                Source = "DrareDor"
        };
        loggingConfig.AddRule(LogLevel.Warn, LogLevel.Fatal, eventLogTarget, "*");
        // Assigning Configuration replaces any earlier configuration.
        LogManager.Configuration = loggingConfig;
        }
        public static bool ReconfigureLoggers(LogLevel level)
        {
            var ret = false;
            try
            {
                var config = LogManager.Configuration;
                // Each rule, file and event log alike, gets the range level..Error. For example,
                // Debug enables Debug through Error on both targets.
                foreach (var rule in config.LoggingRules)
                    rule.SetLoggingLevels(level, LogLevel.Error);

                //Call to update existing Loggers created with GetLogger() or GetCurrentClassLogger()
                LogManager.ReconfigExistingLoggers();
                ret = true;
            }
            catch(Exception ex)
            {
                // A failure is written straight to the event log under the same source, and the
                // method returns false.
                EventLog.WriteEntry("DrareDor", ex.Message);
            }
            return ret;
        }


    }
}
