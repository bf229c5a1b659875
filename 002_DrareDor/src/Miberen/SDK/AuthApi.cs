/*
 * Declares the Refit HTTP contract for the authentication service, plus the plain request and
 * record structs that some calls use. Each IMiberenApi method names a POST route relative to the
 * HttpClient's base address, and Refit turns a call into a request and the response into the
 * declared result type. Parameters marked [Body] become the request body, a CancellationToken
 * parameter cancels the call instead of being sent, and the multipart method sends its parts as
 * separate form sections.
 */
using Miberen.API;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Refit;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Miberen.SDK
{
    /// <summary>
    /// Two LoginAsync overloads share one route; the parameter list alone decides whether the reply
    /// is kept as raw text or read into LoginResponse.
    /// </summary>
    public interface IMiberenApi
    {
        [Post("/Authenticate")]
        Task<authenticateResponse> MobileAsync(extendedAuthenticateRequest request, CancellationToken token);

        /// <summary>
        /// Accept: text/plain goes with the string result, so the response body comes back as is,
        /// not deserialized; this overload takes no token and cannot be cancelled.
        /// </summary>
        [Post("/Login/LoginAsync")]
        [Headers("Accept: text/plain")]
        Task<string> LoginAsync([Body] LoginAsyncRequest request);

        [Post("/Login/LoginAsync")]
        Task<LoginResponse> LoginAsync([Body] ApiRequest request, CancellationToken ctoken);

        [Post("/GetUserAuthFactorsList")]
        Task<UserAuthFactorList> AuthFactorListAsync([Body] ApiRequest request);

        [Post("/GetAppAuthSettings")]
        Task<LocalApplicationSettings> AppAuthSettingsAsync([Body] ApiRequest request);

        [Post("/getUserDetailsByRFID")]
        Task<GetUserByRfidResponse> GetUserByRfidAsync(GetUserByRfidRequest request);

        /// <summary>
        /// AliasAs sets the form part names, so the request object and the raw bytes travel as two
        /// parts of one multipart body.
        /// </summary>
        [Multipart, Post("/ProcessBiometric")]
        Task<BiometricResponse> ProcessBiometricAsync([AliasAs("processBiometrics")] BiometricRequest request,
            [AliasAs("biometricdata")] ByteArrayPart data, CancellationToken ctoken);

        [Post("/InitializeFinger")]
        Task<InitializeFingerResponse> InitializeFingerAsync([Body] DrareDor.Classes.InitializeFingerRequest request);

        [Post("/NotifyUserForOTP")]
        Task<NotifyUserForOtpResponse> NotifyUserForOTP([Body] NotifyUserForOtpRequest request, CancellationToken ctoken);

        [Post("/AuthenticateRFID")]
        Task<AuthenticateRfidResponse> AuthenticateRfidAsync([Body] AuthenticateRequest request, CancellationToken ctoken);

        [Post("/EpicAuthentication")]
        Task<BiometricResponse> EpicAuthenticationAsync([Body] EpicAuthenticateRequest request, CancellationToken ctoken);
    }

    /// <summary>
    /// As a struct, a default instance has a null UniqueUserId and a default DeviceInfo, and
    /// passing it copies every field.
    /// </summary>
    public struct NotifyUserForOtpRequest
    {
        public string UniqueUserId;
        public DeviceInfoes DeviceInfo;
    }
    public struct EnrolledRFIDList
    {
        public string UserId;
        public string CompanyId;
        public string BioTypeId;
    }

    public struct EnrolledUserPhone
    {
        public string Id;
        public string CompanyId;
        public string UserId;
        public string SrcUserId;
        public string SrcApplicationId;
        public string SourceIP;
        public string PhoneNumber;
        public string Extenstion;
        public string DeviceName;
        public string PushAuthToken;
        public string TypeId;
        public string Model;
        public string MobileAppVersion;
        public string MobilePlatform;
        public string MobileOS;
        public string MobileAppActivationDate;
        public string MobileAppLastLogin;
        public string MobileAppActivationStatus;
        public string UniqueDeviceId;
        public string UTCRecordDate;
        public string UTCUpdatedDate;
        public string EnrollExpDate;
        public string PublicKey;
    }

    /// <summary>
    /// default(Feature) has every flag false and LoginRetryAttempts 0, so an unset value reads as
    /// every factor off and not locked.
    /// </summary>
    public struct Feature
    {
        public bool Epcs;
        public bool Biometric;
        public bool Otp;
        public bool Rfid;
        public bool LoginSucess;
        public bool IsServerErrors;
        public bool AzureSucess;
        public int LoginRetryAttempts;
        public bool IsLocked;
        public bool AzureLoginRequired;
    }

}
