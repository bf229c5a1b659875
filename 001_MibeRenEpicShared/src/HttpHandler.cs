using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// JSON and form requests to the authentication server and the hub, through one shared
    /// HttpClient. Replies are read with Newtonsoft into the DataModels structs. A reply that is
    /// not a success status throws HttpRequestException.
    /// </summary>
    public static class HttpHandler
    {
        static readonly Logger _logger = LogManager.GetLogger("cscrpt-httphndlr");
        static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);
        static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static TimeSpan _timeout = DefaultTimeout;

        /// <summary>
        /// ConfigModel.Timeout, in minutes as the channel reads count it. 0 keeps HttpClient's own
        /// 100 seconds.
        /// </summary>
        public static void SetTimeout(uint timeout)
        {
            _timeout = timeout > 0 ? TimeSpan.FromMinutes(timeout) : DefaultTimeout;
        }

        /// <summary>
        /// Authentication server call: the application id, key and trace id travel as headers.
        /// url is the whole endpoint; serverUrl is the server it belongs to, named in the log.
        /// </summary>
        public static Task<TResp> PerformHttpRequestAsync<TReq, TResp>(TReq request, string url, string appId, string appKey, string traceId, string serverUrl, CancellationToken token)
        {
            _logger.Trace($"POST {url} server:{serverUrl} traceId:{traceId}");
            var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent(request) };
            message.Headers.Add("ApplicationKey", appId);
            message.Headers.Add("SecretKey", appKey);
            message.Headers.Add("CorrelationId", traceId);
            return SendAsync<TResp>(message, token);
        }

        public static Task<TResp> PerformHttpRequestAsync<TReq, TResp>(TReq request, string url, CancellationToken token, string bearerToken)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent(request) };
            return SendAsync<TResp>(WithBearer(message, bearerToken), token);
        }

        /// <summary>
        /// An empty bearerToken sends the form without an Authorization header.
        /// </summary>
        public static Task<TResp> PerformHttpFormRequestAsync<TResp>(string url, List<KeyValuePair<string, string>> formData, CancellationToken token, string bearerToken)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(formData) };
            return SendAsync<TResp>(WithBearer(message, bearerToken), token);
        }

        public static async Task<string> PerformHttpGetRequestAsync(string url, CancellationToken token)
        {
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                return await ReadAsync(message, token);
            }
        }

        private static StringContent JsonContent<TReq>(TReq request)
        {
            return new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        }

        private static HttpRequestMessage WithBearer(HttpRequestMessage message, string bearerToken)
        {
            if (!string.IsNullOrEmpty(bearerToken))
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            return message;
        }

        private static async Task<TResp> SendAsync<TResp>(HttpRequestMessage message, CancellationToken token)
        {
            using (message)
            {
                return JsonConvert.DeserializeObject<TResp>(await ReadAsync(message, token));
            }
        }

        private static async Task<string> ReadAsync(HttpRequestMessage message, CancellationToken token)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(_timeout);
                using (var response = await _client.SendAsync(message, timeout.Token).ConfigureAwait(false))
                {
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Warn($"{message.Method} {message.RequestUri} failed: {(int)response.StatusCode} {content}");
                    }
                    response.EnsureSuccessStatusCode();
                    return content;
                }
            }
        }
    }
}
