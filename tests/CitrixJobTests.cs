using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DrareDor;
using DrareDor.Classes;
using DrareDor.LogonContext;
using DrareDor.SubSpace;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;
using MibeRen.Epic.Shared;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The same jobs inside a Citrix session: the session API stand-in reports ICA and carries the
    /// channels to the client device stand-in.
    /// </summary>
    public class CitrixJobTests : HostedPluginTests
    {
        /// <summary>
        /// Shared by every test in the class. Its port is read back through Port rather than
        /// assumed.
        /// </summary>
        static readonly CitrixClient.CitrixClient Client = new CitrixClient.CitrixClient().Start(0);

        /// <summary>
        /// A process is in one kind of session for its life, so the plug-in caches what it found;
        /// the tests start each session afresh.
        /// </summary>
        static void NewSession()
        {
            // The field names must match the plug-in's private static fields exactly. Otherwise
            // GetField gives null and SetValue throws a NullReferenceException.
            void Set(Type type, string field, object value) => type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            Set(typeof(WorkStationController), "_controller", null);
            Set(typeof(ThinClientHelper), "_sessionType", -1);
            Set(typeof(ThinClientHelper), "_isIcaSession", false);
            Set(typeof(WorkFlowHandlers), "_initialCall", true);
            AppState.LegacyVersion = false;
        }

        public CitrixJobTests()
        {
            Environment.SetEnvironmentVariable("STUB_CITRIX_PORT", Client.Port.ToString());
            NewSession();
        }

        public override void Dispose()
        {
            base.Dispose();
            // STUB_CITRIX_VERSION is cleared too, because the legacy test sets it. Left set, it
            // would make later tests see a version-1 client.
            Environment.SetEnvironmentVariable("STUB_CITRIX_PORT", null);
            Environment.SetEnvironmentVariable("STUB_CITRIX_VERSION", null);
            NewSession();
        }

        bool Sent(CitrixCommands command) => Client.Commands.Contains(command);

        [Fact]
        public void CitrixSignIn()
        {
            Workstation(WorkStationLockStates.Locked);
            var response = Search(async: true, out bool failed, out string error);
            Assert.False(failed, error);
            Assert.Equal("alice", response["ID"]);
            Assert.Equal(Assertion, response["SAMLToken"]);
            Assert.True(Sent(CitrixCommands.CITRIX_CMD_GET_WORKSTATION_STATE) && Sent(CitrixCommands.CITRIX_CMD_LOGON_REQUEST));
        }

        [Fact]
        public void CitrixBadgeTap()
        {
            Workstation(WorkStationLockStates.Locked);
            // Badge monitoring has to be running before the tap is written, so PassiveLogin comes
            // first.
            Perform(AuthenticationAction.PassiveLogin, true, out bool failed, out _, "Context=62", "SAMLAudience=aud");
            File.WriteAllText(_taps, "BADGE-ALICE\n");
            // A badge answer arrives asynchronously through the host, so the test waits up to 20
            // seconds for it instead of reading a return value.
            Assert.True(_host.Completed.TryTake(out var tap, TimeSpan.FromSeconds(20)));
            Assert.Equal(Assertion, tap.response["SAMLToken"]);
            Assert.True(Sent(CitrixCommands.CITRIX_CMD_START_RFID_MONITORING) && Sent(CitrixCommands.CITRIX_CMD_GET_RFID));
            _plugin.StopAction();
            Assert.True(Sent(CitrixCommands.CITRIX_CMD_CANCEL_RFID_MONITORING));
            _plugin = null;
        }

        [Fact]
        public void CitrixLoginResult()
        {
            Workstation(WorkStationLockStates.Locked);
            Search(async: true, out _, out _);
            ((IAuthenticationNETLoginResult)_plugin).LoginResult(true, 0, out _);
            // The login result is forwarded to the client device as the (Result, ResultCode) pair.
            // With a current client, no transaction is posted to the server.
            Assert.Equal((true, 0), Client.LastLoginResult);
            Assert.DoesNotContain(_env.Server.Requests, r => r.StartsWith("/AddTransaction"));
        }

        [Fact]
        public void LegacyCitrixClientGetsTheTransactionPosted()
        {
            Environment.SetEnvironmentVariable("STUB_CITRIX_VERSION", "1");
            Workstation(WorkStationLockStates.Locked);
            var response = Search(async: true, out bool failed, out _);
            Assert.True(AppState.LegacyVersion);
            Assert.Equal(Assertion, response["SAMLToken"]);

            ((IAuthenticationNETLoginResult)_plugin).LoginResult(true, 0, out _);
            // For a legacy client the login result also unlocks the workstation through the agent.
            // The transaction is posted to the server as well.
            Assert.Equal(WorkStationLockStates.Unlocked, MibeRen.Agent.Comm.AgentComm.State);
            // The post happens in the background, so Until polls every 100 ms for up to 20 seconds
            // and throws TimeoutException if it never shows.
            var post = DialogDriver.Until(() => _env.Server.Requests.FirstOrDefault(r => r.StartsWith("/AddTransaction")));
            Assert.Contains("\"EventType\":230", post);
            Assert.Contains("\"SrcInProcess\":\"EPIC\"", post);
        }
    }
}
