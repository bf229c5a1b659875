/*
 * Registers a dynamic client with the server. It posts the app certificate's public key as a JSON
 * Web Key set together with the static client ID, authorized by the static client's access token.
 * RegisterDynamicClientAsync must complete before ClientId holds a value.
 */
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.DataModels;
using Microsoft.IdentityModel.Tokens;
using NLog;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JsonWebKey = MibeRen.Epic.Shared.DataModels.JsonWebKey;
using JsonWebKeySet = MibeRen.Epic.Shared.DataModels.JsonWebKeySet;

namespace DrareDor.Config
{
    internal class DynamicClientHandler
    {
        #region Public Methods

        public DynamicClientHandler(string url, string clientId, string accessToken, CancellationToken token)
        {
            _url = url;
            _staticClientId = clientId;
            _staticAccessToken = accessToken;
            _token = token;
        }

        /// <summary>
        /// Builds a one-key set from the app certificate's RSA public parameters: exponent,
        /// modulus, key type and key ID. Returns null when no app certificate is loaded, so
        /// App.Initialize must have run first.
        /// </summary>
        private static JsonWebKeySet GetWebKeySet()
        {
            var keys = default(JsonWebKeySet);
            var appCertificate = App.GetCertificateManager()?.GetAppCertificate();
            if (appCertificate != null)
            {
                // The true argument represents the key by its RSA parameters rather than as an
                // X.509 key, so E and N are filled in.
                var jwk = JsonWebKeyConverter.ConvertFromX509SecurityKey(new X509SecurityKey(appCertificate), true);
                var epicKey = new JsonWebKey(jwk.E!, jwk.N!, jwk.Kty!, jwk.Kid!);
                keys = new JsonWebKeySet(new List<JsonWebKey>());
                keys.Keys.Add(epicKey);
            }
            return keys!;
        }

        public async Task<bool> RegisterDynamicClientAsync()
        {
            var appRegisterUrl = $"{_url}/register";
            // Posts to {url}/register with the static access token; the returned client ID is
            // stored even when it is empty.
            var response = await HttpHandler.PerformHttpRequestAsync<DynamicAppRegisterRequest, DynamicAppRegisterResponse>(new DynamicAppRegisterRequest(GetWebKeySet(), _staticClientId), appRegisterUrl, _token, _staticAccessToken);
            _dynamicClientId = response.ClientId;
            _logger.Trace("RegisterDynamicClientAsync clientid:" + _dynamicClientId);
            // Success means only that a non-empty client ID came back.
            return !string.IsNullOrEmpty(response.ClientId);
        }
        public string? ClientId
        {
            get
            {
                return _dynamicClientId;
            }
        }
        #endregion Public Methods

        private readonly string _url;
        private readonly string _staticClientId;
        private string? _dynamicClientId;
        private readonly string _staticAccessToken;
        private CancellationToken _token;
        private static readonly Logger _logger = LogManager.GetLogger("sst-dynclhndlr");
    }
}
