/*
 * Gets an OAuth client-credentials access token for a client that authenticates with a signed JWT
 * assertion. GetAccessTokenAsync first reads the subspace configuration to learn the audience. It
 * then builds a short-lived assertion signed with the certificate, posts it as form data to the
 * token endpoint, and returns the access token while recording its lifetime. Failures in that
 * method are logged and end in an empty string rather than an exception.
 */
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.DataModels;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace DrareDor.Config
{
    internal class TokenHandler
    {
        #region Public Methods

        public TokenHandler(string clientId, X509Certificate2 certificate, string url, CancellationToken token)
        {
            _clientId = clientId;
            _certificate = certificate;
            _url = url;
            // One hour is the default lifetime until a token response supplies ExpiresIn.
            _expiryInSeconds = 3600;
            _token = token;
        }

        /// <summary>
        /// Creates X509 Signing Credentials from certificate.
        /// </summary>
        /// <returns></returns>
        private static X509SigningCredentials GetSigningCredentials(X509Certificate2 cert)
        {
            // Uses RSA with SHA-384; the certificate must carry a private key for signing.
            return new X509SigningCredentials(cert, SecurityAlgorithms.RsaSha384Signature);
        }

        /// <summary>
        /// Produces a compact JWT whose issuer and subject are both the client ID and whose
        /// audience is the configured value. Returns an empty string when no certificate was given.
        /// </summary>
        private string GenerateJwtToken(string audience)
        {
            string jwtToken = string.Empty;
            var tokenHandler = new JwtSecurityTokenHandler();
            if (_certificate != null)
            {
                var signingCredentials = GetSigningCredentials(_certificate);

                // The assertion is valid for four minutes from creation in UTC. A fresh GUID in
                // jti makes every assertion distinct.
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new List<Claim>
                    {
                        new Claim("sub", _clientId)
                    }),
                    Expires = DateTime.UtcNow.AddMinutes(4.0),
                    Issuer = _clientId,
                    Audience = audience,
                    SigningCredentials = signingCredentials,
                    Claims = new Dictionary<string, object>
                    {
                        [JwtRegisteredClaimNames.Jti] = Guid.NewGuid().ToString()
                    }
                };
                var securityToken = tokenHandler.CreateToken(tokenDescriptor);
                jwtToken = tokenHandler.WriteToken(securityToken);
            }
            return jwtToken;
        }

        private List<KeyValuePair<string, string>> GetKeyValuePairs(string audience)
        {
            var token = GenerateJwtToken(audience);
            // These three fields form a JWT-bearer client assertion request under the
            // client_credentials grant; the client ID travels only inside the signed JWT.
            return new List<KeyValuePair<string, string>>(3) {
                new KeyValuePair<string,string>("grant_type","client_credentials"),
                new KeyValuePair<string,string>("client_assertion_type","urn:ietf:params:oauth:client-assertion-type:jwt-bearer"),
                new KeyValuePair<string,string>("client_assertion",token)
            };
        }

        private string ParseToken(in TokenResponseModel tokenResponse)
        {
            var accessToken = string.Empty;
            if (!string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                accessToken = tokenResponse.AccessToken;
                // Expiry is updated only when a token came back, and the cast drops any fractional
                // seconds.
                _expiryInSeconds = (int)tokenResponse.ExpiresIn;
            }
            return accessToken;
        }

        /// <summary>
        /// Retrieves the subspace configuration.
        /// </summary>
        /// <returns>The subspace configuration.</returns>
        private async Task<ConfigurationModel> GetSubspaceConfigurationAsync()
        {
            // The HTTP call sits outside the try, so its exceptions reach the catch in
            // GetAccessTokenAsync.
            var content = await HttpHandler.PerformHttpGetRequestAsync(_url + "/subspace-configuration", _token);
            try
            {
                _logger.Trace($"Subspace config response:{content}");
                return JsonConvert.DeserializeObject<ConfigurationModel>(content)!;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Exception in GetSubspaceConfiguration {ex.Message} {ex.StackTrace}");
            }
            // A deserialization failure yields null. Reading Audience from it in
            // GetAccessTokenAsync then throws into that method's catch, which returns an empty
            // string.
            return default!;
        }

        public async Task<string> GetAccessTokenAsync()
        {
            try
            {
                // The token endpoint and the configuration endpoint are both built from the same
                // base URL.
                var endpoint = _url + "/token";

                var configurationModel = await GetSubspaceConfigurationAsync();
                var formData = GetKeyValuePairs(configurationModel.Audience!);
                var accessTokenresponse = await HttpHandler.PerformHttpFormRequestAsync<TokenResponseModel>(endpoint, formData, _token, string.Empty);
                return ParseToken(in accessTokenresponse);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in GetAccessTokenAsync");
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns 3600 until a successful GetAccessTokenAsync replaces it with the server's value.
        /// </summary>
        public int GetTokenExpiry()
        {
            return _expiryInSeconds;
        }

        #endregion Public Methods

        #region Private Methods

        private readonly string _clientId;
        private readonly X509Certificate2 _certificate;
        private readonly string _url;
        private int _expiryInSeconds;
        private CancellationToken _token;
        private static readonly Logger _logger = LogManager.GetLogger("sst-tknhndlr");

        #endregion Private Methods
    }
}
