/*
 * Uses the application certificate to get an access token for the dynamic client and to register
 * that client with the server at _url. The certificate comes from SubspaceHelper's certificate
 * manager. GetAccessToken runs TokenHandler's async request to completion, stores the result with
 * SubspaceHelper.SetDynamicClToken and reads it back, so later requests that read the stored token
 * get the new one. RegisterDynamicClientAsync sends the certificate's public key as a JSON web key
 * set, together with the static client id and static access token, and returns the client id the
 * server gives back.
 */
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.DataModels;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace DrareDor.SubSpace
{
    internal class DynamicClientHandler
    {
        private readonly string _url;
        private readonly string _dynamicClientId;
        private CancellationToken _token;
        public DynamicClientHandler(string url, string clientId, CancellationToken token)
        {
            _url = url;
            _dynamicClientId = clientId;
            _token = token;
        }

        /// <summary>
        /// get the access token
        /// </summary>
        /// <returns></returns>
        public string GetAccessToken()
        {
            // Stays empty when there is no certificate manager or no application certificate, so
            // the caller gets "" and not null.
            var dynamicToken = string.Empty;

            var certManager = SubspaceHelper.GetCertificateManager();
            var appCert = certManager?.GetAppCertificate();
            if (appCert != null)
            {
                var tHandler = new TokenHandler(_dynamicClientId, appCert, _url, _token);
                var accessCodeResp = string.Empty;
                
                // Run blocks the current thread until the async token request finishes, which lets
                // this synchronous method return the token.
                ContextHelper.JoinableTaskFactory.Run(async () => { accessCodeResp = await tHandler.GetAccessTokenAsync(); });

                SubspaceHelper.SetDynamicClToken(accessCodeResp);
                // The value returned is whatever SubspaceHelper holds after the store, not
                // accessCodeResp read directly.
                dynamicToken = SubspaceHelper.GetDynamicClToken();
            }

            return dynamicToken;
        }

        /// <summary>
        /// get the webkeyset
        /// </summary>
        /// <returns></returns>
        private static JsonWebKeySet GetWebKeySet()
        {
            // Without a certificate the caller gets this empty default set, and registration goes
            // ahead with no keys.
            JsonWebKeySet ObjJwkSet = new JsonWebKeySet();
            var certManager = SubspaceHelper.GetCertificateManager();
            var appCert = certManager?.GetAppCertificate();
            if (appCert != null)
            {
                // rsa public key
                var rsaPub = new Microsoft.IdentityModel.Tokens.X509SecurityKey(appCert);

                // convert to json obj for listing into web key set
                var jwtKey = Microsoft.IdentityModel.Tokens.JsonWebKeyConverter.ConvertFromX509SecurityKey(rsaPub, true);

                // Only the exponent, modulus, key type and key id are copied into the registration
                // key; nothing else from the converted key is sent.
                var subSpaceJwt = new JsonWebKey(jwtKey.E, jwtKey.N, jwtKey.Kty, jwtKey.Kid);
                ObjJwkSet = new JsonWebKeySet(new List<JsonWebKey>());
                ObjJwkSet.Keys.Add(subSpaceJwt);
            }
            return ObjJwkSet;
        }

        /// <summary>
        /// register the dynamic client
        /// </summary>
        /// <param name="staticClientId"></param>
        /// <param name="staticAccessToken"></param>
        /// <returns></returns>
        public async Task<string> RegisterDynamicClientAsync(string staticClientId, string staticAccessToken)
        {
            // Plain concatenation: the result is correct only when _url has no trailing slash.
            var endPoint = _url + "/register";
            var request = new DynamicAppRegisterRequest(GetWebKeySet(), staticClientId);

            // The static access token authorizes the registration, and only the ClientId field of
            // the response is used.
            var tokenResp = await HttpHandler.PerformHttpRequestAsync<DynamicAppRegisterRequest, DynamicAppRegisterResponse>(request, endPoint, _token, staticAccessToken);
            return tokenResp.ClientId;
        }

    }
}
