/*
 * Sends trace messages with string properties to Application Insights through one static
 * TelemetryClient, which Init builds from a fixed connection string.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace MibeRen.Epic.Shared
{
    public static class AppInsightsLogger
    {
        private static TelemetryClient _telemetryClient;

        public static void Init()
        {
            TelemetryConfiguration config = TelemetryConfiguration.CreateDefault();
            config.ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=https://eastus-8.in.applicationinsights.azure.com/;LiveEndpoint=https://eastus.livediagnostics.monitor.azure.com/;ApplicationId=00000000-0000-0000-0000-000000000000";
            _telemetryClient = new TelemetryClient(config);
        }

        public static void Log
        (string message, System.Collections.Generic.IDictionary<string, string> data)
        {
            // Until Init has run the client is null, so this call silently drops the message
            // instead of throwing; Init must come first.
            _telemetryClient?.TrackTrace(message, data);
        }
    }
}
