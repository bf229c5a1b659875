/*
 * Provides process-wide error callbacks and an assembly-resolve fallback. Exceptions from the UI
 * thread and unhandled exceptions in the AppDomain are logged and sent to telemetry through
 * ReceiverHelper at Critical severity. UI-thread exceptions also go to SmartAssembly reporting.
 * The resolver supplies one specific library from disk.
 */
namespace DrareDor.Classes
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    internal class ErrorHandlers
    {
        /// <summary>
        /// May be null; both handlers skip telemetry in that case.
        /// </summary>
        private readonly ReceiverHelper receiverHelper;

        public ErrorHandlers(ReceiverHelper receiverHelper)
        {
            this.receiverHelper = receiverHelper;
        }

        internal void EpicReceiverThreadException(object sender, ThreadExceptionEventArgs e)
        {
            _logger.Error(e.Exception);
            receiverHelper?.TrackException(e.Exception, "EpicReceiverThreadException", Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Critical);
            SmartAssembly.ReportException.ExceptionReporting.Report(e.Exception);
        }

        internal void EpicReceiverUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception; in that case error is null.
            var error = e.ExceptionObject as Exception;
            _logger.Error(error);
            // Flushes buffered log entries, because the process usually ends after this event.
            NLog.LogManager.Flush();
            receiverHelper?.TrackException(error, "EpicReceiverUnhandledException", Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Critical);
        }

        internal static System.Reflection.Assembly AssemblyResolveHandler(object source, ResolveEventArgs e)
        {
            try
            {
                string executingAssemblyLocation = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The name is matched with Contains, so a request for any version or culture of
                // this library is answered with the file beside the assembly holding this code.
                if (e.Name.Contains("System.Runtime.CompilerServices.Unsafe"))
                {
                    return System.Reflection.Assembly.LoadFile(executingAssemblyLocation + "\\System.Runtime.CompilerServices.Unsafe.dll");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Exception in AssemblyResolveHandler");
            }

            // Returning null lets the runtime's normal load failure proceed for all other names.
            return null;
        }

        // Create a logger for use in this class
        private static NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
