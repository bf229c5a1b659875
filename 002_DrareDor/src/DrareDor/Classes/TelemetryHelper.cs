/*
 * Owns an Application Insights telemetry client and its configuration. The constructor builds the
 * client from a fixed connection string. SetTelemetryProperties then stamps the user, a fresh
 * session and app-wide properties onto every later item. Dispose flushes, waits briefly and then
 * releases the configuration, so the client must not be used after it.
 */
using MibeRen.Epic.Shared;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Threading.Tasks;

namespace DrareDor.Classes
{
    public sealed class TelemetryHelper : IDisposable
    {
        public TelemetryClient TelemetryClient { get; }
        private readonly TelemetryConfiguration _telemetryConfiguration;

        internal TelemetryHelper()
        {
            TelemetryConfiguration telemetryConfiguration = TelemetryConfiguration.CreateDefault();
            telemetryConfiguration.ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=https://eastus-6.in.applicationinsights.azure.com/;LiveEndpoint=https://eastus.livediagnostics.monitor.azure.com/";
            TelemetryClient = new TelemetryClient(telemetryConfiguration);
            _telemetryConfiguration = telemetryConfiguration;
        }

        /// <summary>
        /// Each call starts a new session id. Reading the machine name is best-effort: an exception
        /// there is ignored and the other properties stay set.
        /// </summary>
        internal void SetTelemetryProperties(string domainName)
        {
            var context = TelemetryClient.Context;
            context.User.AuthenticatedUserId = domainName;
            context.Session.Id = Guid.NewGuid().ToString();
            context.Session.IsFirst = true;
            context.GlobalProperties["AppVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            try
            {
                TelemetryClient.Context.GlobalProperties["Terminal"] = Environment.MachineName;
            }
            catch { }
        }

        public void Dispose()
        {
            // Before exiting, flush the remaining data and wait a bit for the upload to complete.
            TelemetryClient.Flush();
            // JoinableTaskFactory.Run blocks the caller for about 200 ms without deadlocking a UI
            // thread, before the configuration is disposed.
            ContextHelper.JoinableTaskFactory.Run(async () =>
            {
                await Task.Delay(200);
            });
            _telemetryConfiguration.Dispose();
        }
    }
}
