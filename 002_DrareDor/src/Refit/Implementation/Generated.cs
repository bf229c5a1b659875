/*
 * Implements IMiberenApi on Refit's request builder. Each method packs its arguments into an
 * object array in declaration order and asks the builder for a request function keyed by method
 * name and parameter types. It then runs that function with the shared HttpClient and awaits the
 * returned task, cast to the method's result type. The public methods and the explicit interface
 * methods follow this same path, each with its own parameter-type array. No method stores anything
 * between calls; the only shared state is the client and builder set in the constructor.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Miberen.SDK;

namespace Refit.Implementation
{
    /// <summary>
    /// The implementation for <see cref="global::Miberen.SDK.IMiberenApi"/>
    /// </summary>
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    [global::RefitInternalGenerated.Preserve]
    [Obfuscation(Exclude = true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static class Generated
    {
        /// <summary>
        /// Holds the two collaborators and one parameter-type array per method, nothing else. As a
        /// nested class with no access modifier it is private, so outside code can only hold it as
        /// IMiberenApi.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [DebuggerNonUserCode]
        [global::RefitInternalGenerated.Preserve]
        [Obfuscation(Exclude = true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        class MiberenSDKIMiberenApi : global::Miberen.SDK.IMiberenApi
        {
            
            
            /// <summary>
            /// Every call shares this client. The relative routes on IMiberenApi are resolved
            /// against its base address.
            /// </summary>
            public HttpClient Client { get; }
            /// <summary>
            /// Must be able to resolve every method name and type list used below; a lookup that
            /// matches no IMiberenApi method fails at the first call of that method, not at
            /// construction.
            /// </summary>
            readonly IRequestBuilder requestBuilder;
            /// <summary>
            /// Each array lists one interface method's parameter types in declaration order.
            /// Together with the method name, it picks the overload, which matters because both
            /// LoginAsync methods share a name. An array must change whenever its signature on
            /// IMiberenApi changes.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new[] { typeof(extendedAuthenticateRequest), typeof(System.Threading.CancellationToken) };
            /// <summary>
            /// Matches LoginAsync(LoginAsyncRequest), the text/plain overload, while array 1
            /// matches the ApiRequest overload. Both use the name LoginAsync and POST to
            /// /Login/LoginAsync, so only these arrays tell them apart; swapped, each call would
            /// get the other's function, and casting its Task&lt;LoginResponse&gt; to
            /// Task&lt;string&gt; would throw.
            /// </summary>
            static readonly System.Type[] ______typeParameters0 = new[] { typeof(LoginAsyncRequest) };
            static readonly System.Type[] ______typeParameters1 = new[] { typeof(ApiRequest), typeof(System.Threading.CancellationToken) };
            /// <summary>
            /// Arrays 2 and 3 hold the same single type, so the method names AuthFactorListAsync
            /// and AppAuthSettingsAsync are what select different routes.
            /// </summary>
            static readonly System.Type[] ______typeParameters2 = new[] { typeof(ApiRequest) };
            static readonly System.Type[] ______typeParameters3 = new[] { typeof(ApiRequest) };
            static readonly System.Type[] ______typeParameters4 = new[] { typeof(GetUserByRfidRequest) };
            /// <summary>
            /// Three entries, because the multipart call takes the request, the binary part and the
            /// token; the argument array in ProcessBiometricAsync lists them in this same order.
            /// </summary>
            static readonly System.Type[] ______typeParameters5 = new[] { typeof(BiometricRequest), typeof(global::Refit.ByteArrayPart), typeof(System.Threading.CancellationToken) };
            static readonly System.Type[] ______typeParameters6 = new[] { typeof(DrareDor.Classes.InitializeFingerRequest) };
            static readonly System.Type[] ______typeParameters7 = new[] { typeof(NotifyUserForOtpRequest), typeof(System.Threading.CancellationToken) };
            static readonly System.Type[] ______typeParameters8 = new[] { typeof(AuthenticateRequest), typeof(System.Threading.CancellationToken) };
            static readonly System.Type[] ______typeParameters9 = new[] { typeof(EpicAuthenticateRequest), typeof(System.Threading.CancellationToken) };
            /// <summary>
            /// Arrays 10 through 20 repeat ______typeParameters and arrays 0 through 9 in the same
            /// method order, shifted by one step: 10 serves MobileAsync, 11 the text LoginAsync,
            /// and so on up to 20 for EpicAuthenticationAsync. They back the explicit interface
            /// methods, so a signature change must be made in both sets.
            /// </summary>
            static readonly System.Type[] ______typeParameters10 = new[] { typeof(extendedAuthenticateRequest), typeof(System.Threading.CancellationToken) };
            static readonly System.Type[] ______typeParameters11 = new[] { typeof(LoginAsyncRequest) };
            static readonly System.Type[] ______typeParameters12 = new[] { typeof(ApiRequest), typeof(System.Threading.CancellationToken) };
            static readonly System.Type[] ______typeParameters13 = new[] { typeof(ApiRequest) };
            static readonly System.Type[] ______typeParameters14 = new[] { typeof(ApiRequest) };
            static readonly System.Type[] ______typeParameters15 = new[] { typeof(GetUserByRfidRequest) };
            static readonly System.Type[] ______typeParameters16 = new[] { typeof(BiometricRequest), typeof(global::Refit.ByteArrayPart), typeof(System.Threading.CancellationToken) };
            static readonly System.Type[] ______typeParameters17 = new[] { typeof(DrareDor.Classes.InitializeFingerRequest) };
            static readonly System.Type[] ______typeParameters18 = new[] { typeof(NotifyUserForOtpRequest), typeof(System.Threading.CancellationToken) };
            static readonly System.Type[] ______typeParameters19 = new[] { typeof(AuthenticateRequest), typeof(System.Threading.CancellationToken) };
            static readonly System.Type[] ______typeParameters20 = new[] { typeof(EpicAuthenticateRequest), typeof(System.Threading.CancellationToken) };
            /// <summary>
            /// Stores client and builder as given, with no null check; a null builder shows up only
            /// when the first method runs.
            /// </summary>
            public MiberenSDKIMiberenApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <summary>
            /// The token rides in the argument array, and Refit uses a CancellationToken parameter
            /// to cancel the HTTP call rather than sending it.
            /// </summary>
            public async Task<authenticateResponse> MobileAsync(extendedAuthenticateRequest request, System.Threading.CancellationToken token)
            {
                // Order must match ______typeParameters, request first and token second, because
                // the built function reads arguments by position.
                var ______arguments = new object[] { request, token };
                // Resolves to the POST /Authenticate function by the name plus the two parameter
                // types.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("MobileAsync", ______typeParameters);
                // The function returns object, and this cast holds only while the interface
                // declares Task<authenticateResponse>. ConfigureAwait(false) lets the continuation
                // run without returning to the caller's synchronization context.
                return await ((Task<authenticateResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Selected by array 0; the body comes back as plain text, and with no token parameter
            /// the call can't be cancelled from here.
            /// </summary>
            public async Task<string> LoginAsync(LoginAsyncRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LoginAsync", ______typeParameters0);
                return await ((Task<string>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Same route as the overload above, but array 1 picks the ApiRequest signature, so the
            /// reply is read as LoginResponse and ctoken can cancel it.
            /// </summary>
            public async Task<LoginResponse> LoginAsync(ApiRequest request, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LoginAsync", ______typeParameters1);
                return await ((Task<LoginResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// POST /GetUserAuthFactorsList with the request as body; with no token it runs until
            /// it completes or the client's own timeout ends it.
            /// </summary>
            public async Task<UserAuthFactorList> AuthFactorListAsync(ApiRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("AuthFactorListAsync", ______typeParameters2);
                return await ((Task<UserAuthFactorList>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// POST /GetAppAuthSettings; its array has the same shape as AuthFactorListAsync's, so
            /// the name passed below is the only thing routing it.
            /// </summary>
            public async Task<LocalApplicationSettings> AppAuthSettingsAsync(ApiRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("AppAuthSettingsAsync", ______typeParameters3);
                return await ((Task<LocalApplicationSettings>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Resolves to POST /getUserDetailsByRFID and takes no token, so a lookup can't be
            /// cancelled once started.
            /// </summary>
            public async Task<GetUserByRfidResponse> GetUserByRfidAsync(GetUserByRfidRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUserByRfidAsync", ______typeParameters4);
                return await ((Task<GetUserByRfidResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Multipart POST /ProcessBiometric: the request and the raw bytes go as the form parts
            /// processBiometrics and biometricdata, and ctoken can cancel the upload.
            /// </summary>
            public async Task<BiometricResponse> ProcessBiometricAsync(BiometricRequest request, global::Refit.ByteArrayPart data, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, data, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("ProcessBiometricAsync", ______typeParameters5);
                return await ((Task<BiometricResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// POST /InitializeFinger; the request type lives in DrareDor.Classes, not Miberen.SDK,
            /// which is why its array names that namespace in full.
            /// </summary>
            public async Task<InitializeFingerResponse> InitializeFingerAsync(DrareDor.Classes.InitializeFingerRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("InitializeFingerAsync", ______typeParameters6);
                return await ((Task<InitializeFingerResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// POST /NotifyUserForOTP; the request is a struct, so boxing it into the argument
            /// array copies it, and later changes to the caller's variable do not reach the
            /// request.
            /// </summary>
            public async Task<NotifyUserForOtpResponse> NotifyUserForOTP(NotifyUserForOtpRequest request, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("NotifyUserForOTP", ______typeParameters7);
                return await ((Task<NotifyUserForOtpResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// POST /AuthenticateRFID; the result type AuthenticateRfidResponse must match the
            /// interface exactly, or the cast below throws InvalidCastException.
            /// </summary>
            public async Task<AuthenticateRfidResponse> AuthenticateRfidAsync(AuthenticateRequest request, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("AuthenticateRfidAsync", ______typeParameters8);
                return await ((Task<AuthenticateRfidResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// POST /EpicAuthentication returns the same BiometricResponse as
            /// ProcessBiometricAsync, but it sends a single body, not multipart.
            /// </summary>
            public async Task<BiometricResponse> EpicAuthenticationAsync(EpicAuthenticateRequest request, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("EpicAuthenticationAsync", ______typeParameters9);
                return await ((Task<BiometricResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Calls made through IMiberenApi reach these explicit implementations, not the public
            /// methods above. An edit to one set needs the same edit in the other.
            /// </summary>
            async Task<authenticateResponse> Miberen.SDK.IMiberenApi.MobileAsync(extendedAuthenticateRequest request, System.Threading.CancellationToken token)
            {
                // Uses ______typeParameters10, which holds the same types as ______typeParameters,
                // so both MobileAsync paths resolve to the same POST /Authenticate.
                var ______arguments = new object[] { request, token };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("MobileAsync", ______typeParameters10);
                return await ((Task<authenticateResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Interface path for the text LoginAsync; array 11 must stay equal to array 0, or the
            /// two paths would pick different overloads.
            /// </summary>
            async Task<string> IMiberenApi.LoginAsync(LoginAsyncRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LoginAsync", ______typeParameters11);
                return await ((Task<string>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Interface path for the LoginResponse overload through array 12; of the two
            /// LoginAsync methods, only this one can be cancelled.
            /// </summary>
            async Task<LoginResponse> IMiberenApi.LoginAsync(ApiRequest request, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LoginAsync", ______typeParameters12);
                return await ((Task<LoginResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Reached through IMiberenApi; array 13 mirrors array 2 and, with the name, routes to
            /// /GetUserAuthFactorsList.
            /// </summary>
            async Task<UserAuthFactorList> IMiberenApi.AuthFactorListAsync(ApiRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("AuthFactorListAsync", ______typeParameters13);
                return await ((Task<UserAuthFactorList>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Array 14 mirrors array 3; as with the public method, the name AppAuthSettingsAsync
            /// is what tells this call apart from AuthFactorListAsync.
            /// </summary>
            async Task<LocalApplicationSettings> IMiberenApi.AppAuthSettingsAsync(ApiRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("AppAuthSettingsAsync", ______typeParameters14);
                return await ((Task<LocalApplicationSettings>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Array 15 mirrors array 4, and again no token is accepted.
            /// </summary>
            async Task<GetUserByRfidResponse> IMiberenApi.GetUserByRfidAsync(GetUserByRfidRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUserByRfidAsync", ______typeParameters15);
                return await ((Task<GetUserByRfidResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// A cancelled ctoken ends this call with an OperationCanceledException from the
            /// awaited task, not with a null result.
            /// </summary>
            async Task<BiometricResponse> IMiberenApi.ProcessBiometricAsync(BiometricRequest request, global::Refit.ByteArrayPart data, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, data, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("ProcessBiometricAsync", ______typeParameters16);
                return await ((Task<BiometricResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Array 17 mirrors array 6 and carries the same fully qualified DrareDor.Classes
            /// request type.
            /// </summary>
            async Task<InitializeFingerResponse> IMiberenApi.InitializeFingerAsync(DrareDor.Classes.InitializeFingerRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("InitializeFingerAsync", ______typeParameters17);
                return await ((Task<InitializeFingerResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// As in the public version, the struct request is copied into the argument array when
            /// boxed.
            /// </summary>
            async Task<NotifyUserForOtpResponse> IMiberenApi.NotifyUserForOTP(NotifyUserForOtpRequest request, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("NotifyUserForOTP", ______typeParameters18);
                return await ((Task<NotifyUserForOtpResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Array 19 mirrors array 8; the cast below still depends on the interface declaring
            /// Task&lt;AuthenticateRfidResponse&gt;.
            /// </summary>
            async Task<AuthenticateRfidResponse> IMiberenApi.AuthenticateRfidAsync(AuthenticateRequest request, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("AuthenticateRfidAsync", ______typeParameters19);
                return await ((Task<AuthenticateRfidResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Last of the explicit methods; array 20 mirrors array 9, which completes the pairing
            /// of arrays 0 through 9 with 11 through 20 and of ______typeParameters with 10.
            /// </summary>
            async Task<BiometricResponse> IMiberenApi.EpicAuthenticationAsync(EpicAuthenticateRequest request, System.Threading.CancellationToken ctoken)
            {
                var ______arguments = new object[] { request, ctoken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("EpicAuthenticationAsync", ______typeParameters20);
                return await ((Task<BiometricResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }
        }
    }
}
