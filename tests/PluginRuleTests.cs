/*
 * Tests three pieces of the plug-in apart from the host. The first is how ReceiverHelper turns an
 * SDK event and the user's authentication status into the host's coded error string. The second is
 * how EpicContext reads the initialise and request dictionaries. The third is what
 * MiberenApi.InitializeAsync makes of the test server's answer for different users, each served by
 * its own TestEnvironment.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrareDor;
using DrareDor.Classes;
using Miberen.SDK;
using Xunit;
using AuthErrorCodes = Epic.Core.Authentication.AuthenticationCommon.AuthErrorCodes;

namespace Security.Tests
{
    public class ErrorMessageTests
    {
        /// <summary>
        /// Builds a helper whose SDK event has the given type and the message "m", and whose user
        /// has the given status. Each case in the table below then differs only in these two
        /// inputs.
        /// </summary>
        static string Build(SdkEventType type, AuthenticationStatus status = AuthenticationStatus.Unknown)
        {
            var helper = new ReceiverHelper { SdkResponse = new SdkEventArgs { EventType = type, Message = "m" } };
            helper.ui = new User { AuthenticationStatus = status };
            return helper.BuildErrorMessage();
        }

        static string Code(AuthErrorCodes code, string text) => ReceiverHelper.FormatErrorMessage(code, text);

        [Fact]
        public void EachResultMapsToTheHostsErrorCode()
        {
            // Fixes the format: Cancel's number 3, a \a separator, then the text. Every later case
            // goes through Code, so the numbers are not repeated.
            Assert.Equal("3\am", Code(AuthErrorCodes.Cancel, "m"));
            Assert.Equal("", Build(SdkEventType.Success));
            Assert.Equal(Code(AuthErrorCodes.Unknown, "m"), Build(SdkEventType.Fail));
            // A Failed authentication status overrides the event type: Fail and Cancel both become
            // Auth once the user's status is Failed.
            Assert.Equal(Code(AuthErrorCodes.Auth, "m"), Build(SdkEventType.Fail, AuthenticationStatus.Failed));
            Assert.Equal(Code(AuthErrorCodes.Cancel, "User Cancelled"), Build(SdkEventType.Cancel));
            Assert.Equal(Code(AuthErrorCodes.Auth, "User Cancelled"), Build(SdkEventType.Cancel, AuthenticationStatus.Failed));
            // Error and Cancel replace or prefix the SDK message with fixed text, while NoDevice
            // and UnknownUser keep "m" and change only the code.
            Assert.Equal(Code(AuthErrorCodes.Unknown, "Error Occured: m"), Build(SdkEventType.Error));
            Assert.Equal(Code(AuthErrorCodes.UtilityFailed, "m"), Build(SdkEventType.NoDevice));
            Assert.Equal(Code(AuthErrorCodes.ConfigInvalid, "m"), Build(SdkEventType.UnknownUser));
            // A helper with no SDK response and no user still yields a coded Unknown message
            // rather than an empty string.
            Assert.Equal(Code(AuthErrorCodes.Unknown, "Unknown error occured"), new ReceiverHelper().BuildErrorMessage());
        }
    }

    public class EpicContextTests
    {
        [Fact]
        public void ParsesKnownKeysAndKeepsValuesThatDoNotParse()
        {
            // A value that does not parse as a boolean leaves its flag false, as
            // SupportsLaunchNextDevice with "yes" shows.
            var context = new EpicContext().ParseContext(new Dictionary<string, string>
            {
                { "SAMLAudience", "aud-1" }, { "ParentWindowHandle", "4242" }, { "SupportsAsynchronous", "True" }, { "SupportsLaunchNextDevice", "yes" }
            });
            Assert.Equal("aud-1", context.SAMLAudience);
            Assert.Equal(4242, context.ParentWindowHandle.ToInt32());
            Assert.True(context.SupportsAsynchronous);
            Assert.False(context.SupportsLaunchNextDevice);

            // ParseRequestedInfo runs after ParseContext on the same object and overwrites
            // SAMLAudience, so the request's value replaces the one from initialisation.
            context.ParseRequestedInfo(new Dictionary<string, string>
            {
                { "UserID", "alice" }, { "SAMLAudience", "aud-2" }, { "Context", "62" }, { "UserIDEditable", "true" }, { "SlingshotMode", "1" }
            });
            Assert.Equal("aud-2", context.SAMLAudience);
            Assert.Equal("alice", context.UserId);
            // With Context set to "62", NarratorFlowContext() is true. SlingshotMode given as "1"
            // stays false, so a numeric 1 does not set that flag.
            Assert.True(context.NarratorFlowContext());
            Assert.True(context.UserIDEditable);
            Assert.False(context.SlingshotMode);
        }
    }

    public class MiberenApiTests
    {
        static async Task<ConfigResponse> Initialize(string user)
        {
            // Each call starts its own server and settings folder and disposes them only after the
            // await completes. The four users below therefore never share server state.
            using (new TestEnvironment(server: true))
            {
                return await new MiberenApi(user, "aud", "CORP").InitializeAsync("client-key");
            }
        }

        [Fact]
        public async Task ServerAnswersBecomeTheDialogsConfiguration()
        {
            var alice = await Initialize("alice");
            Assert.Equal(Status.Ok, alice.Status);
            Assert.True(alice.Feature.LoginSucess);
            Assert.True(alice.Feature.Biometric && alice.Feature.Rfid && alice.Feature.Otp);
            Assert.False(string.IsNullOrEmpty(alice.DeviceSettings.ServerKey));
            Assert.False(string.IsNullOrEmpty(alice.DeviceSettings.SessionKey));
            Assert.Equal(3, alice.RetryAttempt);

            var bob = await Initialize("bob");
            Assert.True(bob.Feature.LoginSucess);
            // This user signs in successfully, but the server offers none of the three extra
            // factors, so success does not depend on them.
            Assert.False(bob.Feature.Biometric || bob.Feature.Rfid || bob.Feature.Otp);

            var unknown = await Initialize("mallory");
            Assert.Equal(Status.Error, unknown.Status);
            Assert.Equal(DrareDor.Properties.Resources.UserIdNotFound, unknown.Message);

            var carol = await Initialize("carol");
            Assert.True(carol.Feature.IsLocked);
            Assert.False(carol.Feature.LoginSucess);
        }

        [Fact]
        public async Task UnreachableServerIsATimeout()
        {
            using (var env = new TestEnvironment())
            {
                // Nothing in this test listens at this URL. InitializeAsync must report the failed
                // connection as RequestTimeout rather than throw.
                MibeRen.Epic.Shared.ConfigHelper.SaveConfig(new MibeRen.Epic.Shared.ConfigModel { ServerUrl = "http://127.0.0.1:9" });
                var config = await new MiberenApi("alice", "aud", "CORP").InitializeAsync("client-key");
                Assert.Equal(Status.RequestTimeout, config.Status);
            }
        }
    }
}
