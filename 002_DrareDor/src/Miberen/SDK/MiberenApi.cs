/*
 * Wraps the authentication server's REST interface for a single user. The constructor loads the
 * saved settings, passes them to Config.InstanceFrom and builds a Refit client on the server URL.
 * Most methods fill a request model from those settings, the user, audience, domain and machine
 * facts, then return the interface's task unchanged. InitializeAsync is the one that interprets
 * answers: it turns the login, factor and policy replies into a ConfigResponse whose Feature flags
 * say which sign-in methods are open. The badge reader methods skip the server and call the
 * workstation controller on the thread pool.
 */
using DrareDor;
using DrareDor.Classes;
using DrareDor.Properties;
using DrareDor.SubSpace;
using Miberen.API;
using MibeRen.Epic.Shared;
using NLog;
using Refit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Miberen.SDK
{
    /// <summary>
    /// The authentication server's client for one user: builds each request from the saved
    /// settings and the user, audience and domain it was made for, and calls IMiberenApi. The
    /// badge reader calls go to the workstation controller.
    /// </summary>
    public class MiberenApi
    {
        private static readonly Logger _logger = LogManager.GetLogger("axscrpt-mbrnapi");
        private readonly IMiberenApi _api;
        /// <summary>
        /// Settings are read once, at construction; later changes to the saved settings are not
        /// seen by this instance.
        /// </summary>
        private readonly ConfigModel _config;
        private readonly string _userId;
        private readonly string _samlAudience;
        private readonly string _domain;

        public MiberenApi(string userId, string samlAudience, string domain)
        {
            _userId = userId;
            _samlAudience = samlAudience;
            _domain = domain;
            _config = ConfigHelper.LoadConfig();
            // JSON ApplicationKey holds the application id and SecretKey the application key.
            Config.InstanceFrom(_config.ServerUrl, _config.ApplicationId, _config.ApplicationKey, _config.CompanyHostName);

            var httpClient = new HttpClient();
            // A server URL that is not an absolute URI leaves BaseAddress unset on the client.
            if (Uri.TryCreate(_config.ServerUrl, UriKind.Absolute, out Uri serverUrl))
            {
                httpClient.BaseAddress = serverUrl;
            }
            // The models carry Newtonsoft attributes and public fields.
            _api = RestService.For<IMiberenApi>(httpClient, new RefitSettings(new NewtonsoftJsonContentSerializer()));
        }

        /// <summary>
        /// clientKey is given only by InitializeAsync; LoginAsync sends the same request with
        /// ClientKey null.
        /// </summary>
        private ApiRequest MakeApiRequest(string clientKey = null)
        {
            return new ApiRequest
            {
                Username = _userId,
                ApplicationKey = _config.ApplicationId,
                SecretKey = _config.ApplicationKey,
                HostName = _config.CompanyHostName,
                DomainName = _domain,
                ClientKey = clientKey,
                SourceApplication = "EPIC",
                DeviceInfo = MakeDeviceInfo()
            };
        }

        /// <summary>
        /// Device info is built fresh for each request from Config.INSTANCE and the current Windows
        /// environment.
        /// </summary>
        private static DeviceInfoes MakeDeviceInfo()
        {
            var config = Config.INSTANCE;
            return new DeviceInfoes
            {
                OS = config.OSName,
                OsVersion = config.OSVersion,
                Certify_App_Version = config.AppVersion,
                MachineName = Environment.MachineName,
                Local_IP = config.PublicIP,
                AD_Domain = Environment.UserDomainName
            };
        }

        /// <summary>
        /// Signs the user in with the application and reads which methods the user and the
        /// application allow. An unreachable server gives RequestTimeout, a refused request Error
        /// with the server's text, an unknown user Error with Resources.UserIdNotFound.
        /// </summary>
        public async Task<ConfigResponse> InitializeAsync(string clientKey)
        {
            // Status starts as Ok, and only an unknown user or a caught exception changes it. A
            // locked account therefore returns Ok, with Feature.IsLocked true and LoginSucess
            // false.
            var config = new ConfigResponse { Status = Status.Ok };
            var feature = new Feature();
            try
            {
                var request = MakeApiRequest(clientKey);
                LoginResponse login = await _api.LoginAsync(request, CancellationToken.None);
                // A null login reply counts as neither locked nor signed in, so it lands in the
                // unknown-user branch with Resources.UserIdNotFound.
                feature.IsLocked = login?.error == "locked";
                feature.LoginSucess = !feature.IsLocked && !string.IsNullOrEmpty(login?.UniqueUserId);
                if (!feature.IsLocked && !feature.LoginSucess)
                {
                    config.Status = Status.Error;
                    config.Message = Resources.UserIdNotFound;
                }
                else if (feature.LoginSucess)
                {
                    config.IndividualId = login.UniqueUserId;
                    // Both lookups reuse the login request, client key included.
                    UserAuthFactorList factors = await _api.AuthFactorListAsync(request);
                    LocalApplicationSettings settings = await _api.AppAuthSettingsAsync(request);
                    // A method opens only when the application policy and the user's enrolled
                    // factors both allow it. A missing factor list gives an empty list, so all
                    // three flags stay false. Example: isFinger true with no Finger factor gives
                    // Biometric false.
                    var userFactors = factors?.UserAuthFactor?.Select(f => (AuthenticationType)f.AuthFactor).ToList() ?? new List<AuthenticationType>();
                    PolicyAuthFactor policy = settings?.applicationPolicy?.policyAuthfactors ?? new PolicyAuthFactor();
                    feature.Biometric = policy.isFinger && userFactors.Contains(AuthenticationType.Finger);
                    feature.Rfid = policy.isRfid && userFactors.Contains(AuthenticationType.RFID);
                    feature.Otp = policy.isBle && userFactors.Contains(AuthenticationType.HandsFreeAuth);
                    // Device settings, and with them RetryAttempt, come only from a finger
                    // configuration. Without one, RetryAttempt keeps its default and the key
                    // exchange below is skipped.
                    if (settings?.biometricConfiguration?.finger != null)
                    {
                        config.DeviceSettings = settings.biometricConfiguration.ToDeviceSettings();
                        config.RetryAttempt = config.DeviceSettings.RetryCount;
                    }
                    if (feature.Biometric && config.DeviceSettings != null)
                    {
                        InitializeFingerResponse keys = await _api.InitializeFingerAsync(new InitializeFingerRequest
                        {
                            User = _userId,
                            ApplicationKey = _config.ApplicationId,
                            SecretKey = _config.ApplicationKey,
                            CompanyHostName = _config.CompanyHostName,
                            ClientKey = clientKey
                        });
                        // A null reply to the key exchange leaves both keys null rather than
                        // failing.
                        config.DeviceSettings.ServerKey = keys?.SharedKey;
                        config.DeviceSettings.SessionKey = keys?.SessionId;
                    }
                }
            }
            catch (ApiException ex)
            {
                // An HTTP error status makes the server's response body the message. Status codes
                // of 500 and up set IsServerErrors, so a 503 gives true and a 401 false.
                _logger.Warn(ex, "InitializeAsync");
                config.Status = Status.Error;
                config.Message = ex.Content;
                feature.IsServerErrors = (int)ex.StatusCode >= 500;
            }
            catch (Exception ex) when (ex is ApiRequestException || ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Network failures and timeouts map to RequestTimeout; HttpClient reports its
                // timeout as TaskCanceledException. Any other exception propagates to the caller.
                _logger.Warn(ex, "InitializeAsync");
                config.Status = Status.RequestTimeout;
                config.Message = ex.Message;
            }
            // Feature is attached on every returning path, carrying whatever flags were set before
            // a failure.
            config.Feature = feature;
            return config;
        }

        /// <summary>
        /// Push approval, or a code: typed by the user, or the encrypted one the phone sent over
        /// Bluetooth (hands-free).
        /// </summary>
        public Task<authenticateResponse> MobileAsync(AuthenticationType type, string otp, bool encrypted, CancellationToken token)
        {
            var config = Config.INSTANCE;
            // An encrypted code is sent as HandsFreeAuth whatever type says; otherwise type
            // decides. The resulting number goes both into PushType and, as text, into
            // authentication_id.
            int authenticationType = (int)(encrypted ? AuthenticationType.HandsFreeAuth : type);
            var request = new extendedAuthenticateRequest
            {
                user_name = _userId,
                UserId = _userId,
                SamlAudience = _samlAudience,
                correlation_id = AppState.TraceId,
                authentication_id = authenticationType.ToString(),
                PushType = authenticationType,
                Totp = otp,
                HostName = _config.CompanyHostName,
                ApplicationId = _config.ApplicationId,
                Ip = config.PublicIP,
                DateTime = DateTime.UtcNow.ToString("o"),
                DeviceId = Environment.MachineName
            };
            // These assignments rely on a new extendedAuthenticateRequest already holding a
            // DeviceData object; a null one would throw here.
            request.DeviceData.app_version = config.AppVersion;
            request.DeviceData.ad_domain = _domain;
            request.DeviceData.local_domain = Environment.UserDomainName;
            request.DeviceData.ip = config.PublicIP;
            request.DeviceData.loggedon_user = Environment.UserName;
            // Cancellation is left to the caller's token, passed straight through.
            return _api.MobileAsync(request, token);
        }

        public Task<AuthenticateRfidResponse> VerifyRFIDAsync(string cardData)
        {
            // The badge data itself goes in authentication_id, and this call takes no cancellation
            // token.
            var request = new AuthenticateRequest
            {
                user_name = _userId,
                authentication_id = cardData,
                correlation_id = AppState.TraceId,
                SamlAudience = _samlAudience,
                device_data = new DeviceData { browser_name = string.Empty, os = Config.INSTANCE.OSName, device_name = Environment.MachineName, ip = Config.INSTANCE.PublicIP }
            };
            return _api.AuthenticateRfidAsync(request, CancellationToken.None);
        }

        public Task<GetUserByRfidResponse> GetUserDetailsByRFIDAsync(string cardData)
        {
            // Only the badge data is sent: no user, audience or application keys.
            return _api.GetUserByRfidAsync(new GetUserByRfidRequest { authentication_id = cardData });
        }

        public Task<BiometricResponse> AuthenticateEpicAsync(string userName, string samlAudience, string domainName, string machineName, string dnsDomainName)
        {
            // The request is built from its arguments alone, not from the user, audience or domain
            // this instance was made for.
            var request = new EpicAuthenticateRequest
            {
                UserName = userName,
                SamlAudience = samlAudience,
                MachineName = machineName,
                DomainName = domainName,
                DnsDomainName = dnsDomainName
            };
            return _api.EpicAuthenticationAsync(request, CancellationToken.None);
        }

        public Task<LoginResponse> LoginAsync()
        {
            // Sends the same request as InitializeAsync's login but without a client key, and
            // failures are not turned into a status.
            return _api.LoginAsync(MakeApiRequest(), CancellationToken.None);
        }

        public Task<NotifyUserForOtpResponse> NotifyUserForOtpAsync(string uniqueUserId, CancellationToken token)
        {
            // Takes the server's unique user id, such as a login's UniqueUserId, not the user
            // name.
            return _api.NotifyUserForOTP(new NotifyUserForOtpRequest { UniqueUserId = uniqueUserId, DeviceInfo = MakeDeviceInfo() }, token);
        }

        /// <summary>
        /// Verifies a fingerprint capture within the session the key exchange opened.
        /// </summary>
        public Task<BiometricResponse> VerifyBiometricAsync(byte[] capture, string sessionId, CancellationToken token)
        {
            var request = Helper.MakeBiometricRequest(_userId, string.Empty, AppState.TraceId, AuthenticationId.Finger, ProcessType.Verify, "EPIC", sessionId);
            request.SamlAudience = _samlAudience;
            // The raw capture travels as a separate octet-stream multipart part named
            // biometricdata, beside the request model.
            return _api.ProcessBiometricAsync(request, new ByteArrayPart(capture, "biometricdata", "application/octet-stream"), token);
        }

        /// <summary>
        /// The badge last tapped on the workstation's reader, or empty.
        /// </summary>
        public Task<string> CaptureRFIDAsync()
        {
            // The controller call runs on the thread pool, and a failed read gives an empty string
            // rather than an error.
            return Task.Run(() =>
            {
                var (success, data) = WorkStationController.GetController().GetRfidData();
                return success ? data : string.Empty;
            });
        }

        public Task<bool> RFIDConnectedAsync()
        {
            return Task.Run(() => WorkStationController.GetController().IsRfidConnected());
        }

        /// <summary>
        /// Like RFIDConnectedAsync, the controller's answer comes back unchanged from a thread-pool
        /// task.
        /// </summary>
        public Task<bool> EnableTapToLogoffAsync(bool enable)
        {
            return Task.Run(() => WorkStationController.GetController().EnableTapToLogoff(enable));
        }
    }
}
