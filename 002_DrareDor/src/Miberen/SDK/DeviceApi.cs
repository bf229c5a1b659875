/*
 * Talks over HTTP to a capture service. CaptureAsync posts device settings to /capture and returns
 * the captured bytes, while HandleSSEAsync listens on /sse in the background and raises
 * GuideMessage for each guide message it reads. CancelAsync asks the service to stop, and
 * GetClientKeyAsync reads a key as text. The listener lives only for one capture and is stopped by
 * a token that CaptureAsync cancels once data arrives.
 */
using Certify.Constants;
using Certify.SDK;
using Certify.Shared;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Miberen.SDK
{
    public class DeviceApi
    {
        private static readonly Logger _logger = LogManager.GetLogger("axscrpt-dvcapi");
        private HttpClient httpClient;

        public bool HasAgent { get; }
        public string ClientKey { get; }

        public DeviceApi()
        {
        }
       
        public async Task<string> GetClientKeyAsync()
        { 
            HttpResponseMessage response = await httpClient.GetAsync("/clientKey");
            return await response?.Content?.ReadAsStringAsync();
        }
       
        /// <summary>
        /// Any failure, including a non-success status or cancellation, is logged as a warning and
        /// turns into an empty array, so callers check the length rather than catch.
        /// </summary>
        public async Task<byte[]> CaptureAsync(DeviceSettings deviceSettings, CancellationToken cancellationToken)
        {
            try
            {
                using var sseTokenSource = new CancellationTokenSource();
                // The listener starts without being awaited so guide messages can flow while the
                // POST is pending; its errors are logged inside it and never reach this method.
                _= HandleSSEAsync(sseTokenSource.Token).ConfigureAwait(false);
                StringContent content = new StringContent(JsonConvert.SerializeObject(deviceSettings), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await httpClient.PostAsync("/capture", content, cancellationToken);
                response?.EnsureSuccessStatusCode();
                var data = await response?.Content.ReadAsByteArrayAsync();
                // Cancelling here makes the listener loop exit at its next check; on an exception
                // the using declaration still disposes the source.
                sseTokenSource.Cancel();
                return data;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "DeviceApi.Capture");
                return Array.Empty<byte>();
            }
        }

        public async Task CancelAsync()
        {
           await httpClient.GetAsync("/cancel");
        }

        public EventHandler<GuideMessageEventArgs> GuideMessage { get; set; }

        private async Task HandleSSEAsync(System.Threading.CancellationToken sseToken)
        {
            try
            {
                using var stream = await httpClient.GetStreamAsync("/sse");
                sseToken.ThrowIfCancellationRequested();
                
                var reader = new StreamReader(stream);
                string msg = string.Empty;
                // The handler is read once, so subscribers added after the stream opens get no
                // messages for this capture.
                var handler = GuideMessage;
                // Reading stops at the end of the stream, at the first empty line or once the
                // capture has ended. Lines that do not parse as a GuideMessage are skipped.
                while (!sseToken.IsCancellationRequested && !string.IsNullOrEmpty(msg = await reader.ReadLineAsync()) && handler != null)
                {
                    // Enum.TryParse accepts both member names and numeric text, so a line such as
                    // "3" also raises an event.
                    if (Enum.TryParse<GuideMessage>(msg, out var message))
                       handler.Invoke(this, new GuideMessageEventArgs(message));
                }
            }

            catch (Exception ex) {  _logger.Warn(ex, "DeviceApi.HandleSSE"); }
        }
    }
}
