/*
 * Picks and implements the controller the rest of the program uses to read and change workstation
 * lock state, drive RFID monitoring and authenticate, and fetches an access token using a signed
 * client assertion. WorkStationController.GetController builds one cached controller on the first
 * call: CitrixController inside a Citrix session, MockCitrixController when
 * ThinClientHelper.MockCitrix is set, otherwise LocalController. LocalController forwards nearly
 * every call to a CommHelper chosen at construction from which agent executable exists on disk,
 * while ServerController keeps lock state in a single field. StaticClientHandler drives
 * TokenHandler: it reads the subspace configuration for an audience, signs a short-lived JWT with
 * the subspace certificate, posts it to the token endpoint and stores the result through
 * SubspaceHelper.
 */
using MibeRen.Epic.Shared;
using NLog;
using System;
using System.Diagnostics;
using DrareDor.LogonContext;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrareDor.Models;
using DataModels = MibeRen.Epic.Shared.DataModels;

namespace DrareDor.SubSpace
{
    /// <summary>
    /// Forwards calls to the CommHelper picked in the constructor; once picked, the helper does not
    /// change for the life of the instance.
    /// </summary>
    internal class LocalController : WorkStationController
    {
        private static readonly Logger _logger = LogManager.GetLogger("sst-lclctrlr");
        private readonly CommHelper _commHelper = null;
        public LocalController()
        {
            // Has to run before the branch below, because it is what may set
            // AppState.LegacyVersion. It only ever sets the flag to true, so a true value set
            // earlier is kept.
            CheckLegacyVersion();
            if (AppState.LegacyVersion)
            {
                _commHelper = new CommHelperLegacy();
            }
            else
            {
                _commHelper = new CommHelperCurrent();
            }
        }
        /// <summary>
        /// Legacy mode is chosen only when the old agent path exists and the current one does not.
        /// If both exist, the current one wins; if neither exists, the flag is left as it is. If an
        /// environment variable is unset, the concatenation yields just the relative suffix,
        /// because null concatenates as an empty string.
        /// </summary>
        private static void CheckLegacyVersion()
        {
            var currentVersion = Environment.GetEnvironmentVariable("ProgramW6432") + @"\MibeRen\MibeRen Windows Agent\MibeRen.Agent.Comm.exe";
            var currentVersionExist = System.IO.File.Exists(currentVersion);

            var oldVersion = Environment.GetEnvironmentVariable("ProgramFiles(x86)") + @"\MibeRen\Epic Hyperspace Launcher - Citrix Client\ComExe\MibeRen.Agent.Comm.exe";
            var oldVersionExist = System.IO.File.Exists(oldVersion);
            _logger.Trace($"new:{currentVersionExist} old:{oldVersionExist}");
            if (oldVersionExist && !currentVersionExist)
            {
                AppState.LegacyVersion = true;
            }
        }

        /// <summary>
        /// Tries up to GetRetryCount times, with no delay between attempts, and returns the first
        /// result where either the token or the status is non-empty. For example, with 3 retries
        /// where the first two calls return two empty strings and the third returns an empty token
        /// with status "denied", the third pair is returned. A count of 0 skips the loop and
        /// returns two empty strings.
        /// </summary>
        public override (string samlTokenAssertion, string authStatus) Authenticate(string samlAudience)
        {
            var retries = ConfigHelper.GetRetryCount();
            for (uint count = 0; count < retries; count++)
            {
                var (token, status) =  _commHelper.Authenticate(samlAudience);
                if (!string.IsNullOrEmpty(status) || !string.IsNullOrEmpty(token))
                {
                    return (token, status);
                }
            }
           
            return (string.Empty, string.Empty);
        }

        public override bool IsWorkstationUnlocked()
        {
            return _commHelper.IsWorkstationUnlocked();
        }
        /// <summary>
        /// Success is reported as true on every call; the epoch and state come straight from the
        /// helper.
        /// </summary>
        public override (bool success, int epoch, WorkStationInfo state) GetWorkStationLockState()
        {         
            var (epoch, state) = _commHelper.GetWorkStationLockState();
            return (true, epoch, state);
        }

        /// <summary>
        /// Same as V1 with lockWorkstation 0.
        /// </summary>
        public override void SetWorkStationLockState(WorkStationLockStates state)
        {
            SetWorkStationLockStateV1(state);
        }

        /// <summary>
        /// slingshotMode is always passed as 0 on this path, which sets V1 apart from V2.
        /// </summary>
        public override void SetWorkStationLockStateV1(WorkStationLockStates state, int lockWorkstation = 0)
        {
            _commHelper.SetWorkStationLockState(state, lockWorkstation,0);
        }

        public override void SetWorkStationLockStateV2(WorkStationLockStates state, int lockWorkstation = 0, int slingshotMode=0)
        {
            _logger.Info($"SetWorkStationLockStateV2 state:{state} lock:{lockWorkstation} sling:{slingshotMode}");
            _commHelper.SetWorkStationLockState(state, lockWorkstation, slingshotMode);
        }

        public override bool WaitForLock()
        {
            return _commHelper.WaitForLock();
        }

        public override bool WaitForUnlock()
        {
            return _commHelper.WaitForUnlock();
        }

        public override bool IsRfidConnected()
        {
            return _commHelper.IsRfidConnected();
        }

        public override bool EnableTapToLogoff(bool enable)
        {
            return _commHelper.EnableTapToLogoff(enable);
        }

        public override (bool, string) GetRfidData()
        {
            return _commHelper.GetRfidData();
        }

        public override bool StartRfidMonitoring()
        {
            return _commHelper.StartRfidMonitoring();
        }

        public override bool CancelRfidMonitoring()
        {
            return _commHelper.CancelRfidMonitoring();
        }

        /// <summary>
        /// The channel is reported available unconditionally; no check against the helper is made.
        /// </summary>
        public override bool IsChannelAvailable()
        {
            return true;
        }

        public override (bool success, int epoch, WorkStationInfo state) WaitForStatusChange(int epoch)
        {
            return _commHelper.WaitForStatusChange(epoch);
        }

        public override bool NotifyLoginResult(bool result, int resultCode)
        {
            return _commHelper.NotifyLoginResult(result, resultCode);
        }
    }
    /// <summary>
    /// Holds lock state only in memory and talks to nothing external; the state starts as
    /// Initializing until a setter runs.
    /// </summary>
    internal class ServerController : WorkStationController
    {
        private WorkStationLockStates _state = WorkStationLockStates.Initializing;

        public ServerController()
        {
        }

        public override bool IsWorkstationUnlocked()
        {
            // Only the Ready and Elevated states count as unlocked; Initializing, Locked and any
            // other state return false.
            return _state == WorkStationLockStates.Ready || _state == WorkStationLockStates.Elevated;
        }

        public override (bool success, int epoch, WorkStationInfo state) GetWorkStationLockState()
        {
            // The epoch is always 0 and every field except the state is a constant, so callers
            // comparing epochs never see a change.
            return (true, 0, new WorkStationInfo(_state, SessionEndBehavior.None, string.Empty, string.Empty, string.Empty, string.Empty, false, 0, 2, false));
        }

        public override void SetWorkStationLockState(WorkStationLockStates state)
        {
            SetWorkStationLockStateV1(state);
        }

        /// <summary>
        /// Only the state is stored; lockWorkstation is ignored.
        /// </summary>
        public override void SetWorkStationLockStateV1(WorkStationLockStates state, int lockWorkstation = 0)
        {
            _state = state;
        }

        /// <summary>
        /// Does not block: it reports right away whether the stored state is already Locked or
        /// LockProgress.
        /// </summary>
        public override bool WaitForLock()
        {
            if (_state == WorkStationLockStates.Locked || _state == WorkStationLockStates.LockProgress)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Does not block: it reports right away whether the stored state is already Ready or
        /// Elevated.
        /// </summary>
        public override bool WaitForUnlock()
        {
            if (_state == WorkStationLockStates.Ready || _state == WorkStationLockStates.Elevated)
            {
                return true;
            }
            return false;
        }

        public override bool IsRfidConnected()
        {
            return false;
        }

        public override bool EnableTapToLogoff(bool enable)
        {
            return false;
        }

        /// <summary>
        /// Reports success together with an empty string as the RFID data.
        /// </summary>
        public override (bool, string) GetRfidData()
        {
            return (true, "");
        }

        public override bool IsChannelAvailable() => true;

        public override bool StartRfidMonitoring()
        {
            return true;
        }

        public override bool CancelRfidMonitoring()
        {
            return true;
        }

        public override (string samlTokenAssertion, string authStatus) Authenticate(string samlAudience)
        {
            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// Always reports no change, with a default WorkStationInfo and epoch 0.
        /// </summary>
        public override (bool success, int epoch, WorkStationInfo state) WaitForStatusChange(int epoch)
        {
            return (false, 0, default(WorkStationInfo));
        }

        public override bool NotifyLoginResult(bool result, int resultCode)
        {
            return true;
        }

        /// <summary>
        /// Leaves _state untouched, so only SetWorkStationLockState and V1 affect what
        /// IsWorkstationUnlocked and the wait methods report.
        /// </summary>
        public override void SetWorkStationLockStateV2(WorkStationLockStates state,
            int lockWorkstation = 0, int slingshotMode = 0)
        {
        }

    }

    internal class StaticClientHandler
    {
        private readonly string _url;
        private System.Threading.CancellationToken _token;
        public StaticClientHandler(string url,System.Threading.CancellationToken token)
        {
            _url = url;
            _token= token;
        }

        /// <summary>
        /// Runs the async token request on the thread pool and blocks until it finishes. The
        /// certificate lookup uses a null-conditional, so a missing CertificateManager instance
        /// passes a null certificate. TokenHandler then builds an empty assertion in that case.
        /// </summary>
        private void GetToken()
        {
            var configModel = ConfigHelper.LoadConfig();
            var cert = CertificateManager.Instance()?.GetSubspaceCertificate();
            var tokenHandler = new TokenHandler(configModel.ClientId,cert,_url,_token);
            var token = Task.Run(() => tokenHandler.GetAccessTokenAsync()).GetAwaiter().GetResult();
            SubspaceHelper.SetStaticClToken(token);
        }

        /// <summary>
        /// Requests a fresh token on every call, then reads it back from SubspaceHelper instead of
        /// using the value directly.
        /// </summary>
        public string GetAccessToken()
        {
            GetToken();
            return SubspaceHelper.GetStaticClToken();
        }

        public static string GetClientId()
        {
            var configModel = ConfigHelper.LoadConfig();
            return configModel.ClientId;
        }
    }

    /// <summary>
    /// Performs a client-credentials exchange: it gets the audience from the configuration
    /// endpoint, signs an assertion with the certificate and posts it to the token endpoint. It
    /// also remembers the expiry the server reports.
    /// </summary>
    internal class TokenHandler
    {
        private readonly string _clientId;
        private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 _certificate;
        private readonly string _url;
        private System.Threading.CancellationToken _token;
        private int _expiryInSeconds;
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("sst-tknhndlr");
        public TokenHandler(string clientId, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string url,System.Threading.CancellationToken token)
        {
            _clientId = clientId;
            _certificate = certificate;
            _url = url;
            // Expiry defaults to 3600 seconds until ParseToken reads one from a response.
            _expiryInSeconds = 3600;
            _token = token;
        }

        /// <summary>
        /// Signs with RSA-SHA384, so the certificate has to carry an RSA private key usable for
        /// signing.
        /// </summary>
        private static Microsoft.IdentityModel.Tokens.X509SigningCredentials
            GetSigningCredentials(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            return new Microsoft.IdentityModel.Tokens.X509SigningCredentials
                (cert, Microsoft.IdentityModel.Tokens.SecurityAlgorithms.RsaSha384Signature);
        }

        /// <summary>
        /// Returns an empty string when there is no certificate. Otherwise it produces a JWT whose
        /// subject and issuer are both the client id, with the given audience, a 4-minute lifetime
        /// and a random jti so each assertion is unique.
        /// </summary>
        private string GenerateJwtToken(string audience)
        {
            string token = string.Empty;
            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            if (_certificate != null)
            {
                var signingCredential = GetSigningCredentials(_certificate);
                var tokenDescriptor = new Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor
                {
                    Subject = new System.Security.Claims.ClaimsIdentity(new[] { new System.Security.Claims.Claim("sub", _clientId) }),
                    Expires = DateTime.UtcNow.AddMinutes(4),
                    Issuer = _clientId,
                    Audience = audience,
                    SigningCredentials = signingCredential,
                    Claims = new Dictionary<string, object> { { "jti", Guid.NewGuid().ToString() } },
                };
                var securityToken = tokenHandler.CreateToken(tokenDescriptor);
                token = tokenHandler.WriteToken(securityToken);
            }
            return token;
        }

        private List<KeyValuePair<string, string>> GetKeyValuePairs(string audience)
        {
            var token = GenerateJwtToken(audience);

            // Form fields for an OAuth client-credentials grant that authenticates with a JWT
            // bearer client assertion, not a client secret.
            var data = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
                new KeyValuePair<string, string>("client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"),
                new KeyValuePair<string, string>("client_assertion", token)
            };

            return data;
        }

        /// <summary>
        /// Updates the expiry only when the response carries a non-empty access token; otherwise
        /// both the returned token and the stored expiry keep their previous state.
        /// </summary>
        private string ParseToken(in DataModels.TokenResponseModel tokenResponse)
        {
            string accessToken = string.Empty;
            if (!string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                accessToken = tokenResponse.AccessToken;
                _expiryInSeconds = (int)tokenResponse.ExpiresIn;
            }
            return accessToken;
        }

        /// <summary>
        /// A response that fails to deserialize is logged, and the default value of
        /// ConfigurationModel is returned instead of throwing.
        /// </summary>
        private async System.Threading.Tasks.Task<DataModels.ConfigurationModel> GetSubspaceConfigurationAsync()
        {
            var endpoint = _url + "/subspace-configuration";
            var response = await HttpHandler.PerformHttpGetRequestAsync(endpoint,_token);
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DataModels.ConfigurationModel>(response);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in GetSubspaceConfiguration " + ex.Message + " " + ex.StackTrace);
            }
            return default(DataModels.ConfigurationModel);
        }
        /// <summary>
        /// The configuration has to be fetched first, because its Audience goes into the signed
        /// assertion. For a base URL B, the calls go to B/subspace-configuration and then to
        /// B/token. The token request passes an empty string as its last argument.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetAccessTokenAsync()
        {
            var endpoint = _url + "/token";
            var configModel = await GetSubspaceConfigurationAsync();
            var data = GetKeyValuePairs(configModel.Audience);
            var tokenResp = await HttpHandler.PerformHttpFormRequestAsync<DataModels.TokenResponseModel>(endpoint, data, _token, string.Empty);
            return ParseToken(in tokenResp);
        }
        /// <summary>
        /// Returns 3600 until a response with a non-empty access token has been parsed.
        /// </summary>
        public int GetTokenExpiry() { return _expiryInSeconds; }
    }

    /// <summary>
    /// Execute a workstation state change
    /// </summary>
    internal abstract class WorkStationController
    {
        /// <summary>
        /// Shared by every caller of GetController; it is built once and never replaced.
        /// </summary>
        private static WorkStationController _controller = null;
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public abstract (string samlTokenAssertion, string authStatus) Authenticate(string samlAudience);
        public abstract bool IsWorkstationUnlocked();
        public abstract (bool success, int epoch, WorkStationInfo state) GetWorkStationLockState();
        public abstract void SetWorkStationLockState(WorkStationLockStates state);
        public abstract void SetWorkStationLockStateV1(WorkStationLockStates state, int lockWorkstation=0);
        public abstract void SetWorkStationLockStateV2(WorkStationLockStates state, int lockWorkstation=0,int slingshotMode=0);
        public abstract bool WaitForLock();
        public abstract bool WaitForUnlock();
        public abstract bool IsRfidConnected();
        public abstract bool EnableTapToLogoff(bool enable);
        public abstract (bool, string) GetRfidData();
        public abstract bool StartRfidMonitoring();
        public abstract bool CancelRfidMonitoring();
        public abstract bool IsChannelAvailable();
        /// <summary>
        /// Defaults to false unless a subclass overrides it.
        /// </summary>
        public virtual bool IsCommSuccess() { return false; }
        public abstract (bool success, int epoch, WorkStationInfo state) WaitForStatusChange(int epoch);
        public abstract bool NotifyLoginResult(bool result, int resultCode);
        /// <summary>
        /// Session type 1 always counts as Citrix. A type above 1 counts only if SESSIONNAME
        /// contains "ica" in any letter case, so type 2 with "ICA-tcp#3" is true and with
        /// "RDP-Tcp#0" is false. A type of 0 or below returns false without reading SESSIONNAME.
        /// </summary>
        private static bool IsCitrixSession(int sessionType)
        {
            if (sessionType==1)
            {
                return true;
            }
            else
            { 
                if (sessionType > 1)
                {
                    var val = Environment.GetEnvironmentVariable("SESSIONNAME");
                    var msg = "Session Name is " + val;
                    _logger.Info(msg);
                    if (val.ToLower().Contains("ica"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public static bool IsInCitrix()
        {
            var sessionType = WinFrameApi.GetSessionType();
            return IsCitrixSession(sessionType);
        }

        /// <summary>
        /// The type of controller is decided only on the first call, and later calls return the
        /// cached object even if the environment changes. The real Citrix check runs before the
        /// mock flag, so a genuine Citrix session wins over the mock.
        /// </summary>
        public static WorkStationController GetController()
        {
            if (_controller == null)
            {
                var isCitrix = ErrorHandler.CatchError(() => IsInCitrix());
                if (isCitrix)
                {
                    var config = ConfigHelper.LoadConfig();
                    _logger.Trace("Creating citrix controller...");
                    _controller = new CitrixController();

                }
                else if (ThinClientHelper.MockCitrix)
                {
                    _logger.Trace("Creating mock citrix controller...");
                    _controller = new MockCitrixController();
                }
                else
                {
                    _logger.Trace("Creating local controller...");
                    _controller = new LocalController();
                }
            }
            return _controller;
        }

    }
}
