/*
 * Drives the whole plug-in as the host would, against the auth server that TestEnvironment starts
 * and the agent layer, which is steered through environment variables and AgentComm.State. Each
 * test sets the workstation state and then runs one action through Perform or Search. It then
 * checks the immediate response, any completions later delivered to RecordingHost, the server's
 * request log, and state in AgentComm, LocalStateManager, AppState and EpicState. Because this
 * state is process-wide, the tests depend on Dispose stopping the plug-in and restoring the
 * environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrareDor;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;
using MibeRen.Agent.Comm;
using MibeRen.Epic.Shared;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The plug-in as the host drives it, with the authentication server and agent stand-ins.
    /// </summary>
    public abstract class HostedPluginTests : IDisposable
    {
        /// <summary>
        /// The SAMLToken value that successful sign-ins are compared against verbatim.
        /// </summary>
        protected const string Assertion = "<Assertion><Subject>alice</Subject><Audience>aud</Audience></Assertion>";
        protected readonly TestEnvironment _env = new TestEnvironment(server: true);
        protected readonly RecordingHost _host = new RecordingHost();
        /// <summary>
        /// The path of this temp file is passed to the agent layer through STUB_BADGE_FILE. Writing
        /// a line to the file is how a test presents a badge.
        /// </summary>
        protected readonly string _taps = Path.GetTempFileName();
        protected IAuthenticationNET _plugin;

        protected HostedPluginTests()
        {
            // Field initialisers have already run, so the server is up and _taps exists before
            // these variables point at them.
            Environment.SetEnvironmentVariable("STUB_BADGE_FILE", _taps);
            Environment.SetEnvironmentVariable("STUB_AGENT_USER", "alice");
        }

        public virtual void Dispose()
        {
            // StopAction before Destroy ends any action still running, such as badge monitoring.
            // The environment variables and folder are restored last.
            _plugin?.StopAction();
            _plugin?.Destroy();
            Environment.SetEnvironmentVariable("STUB_BADGE_FILE", null);
            Environment.SetEnvironmentVariable("STUB_AGENT_USER", null);
            _env.Dispose();
        }

        /// <summary>
        /// The workstation as the agent and the plug-in's own record both see it.
        /// </summary>
        protected static void Workstation(WorkStationLockStates state, LocalStateManager.LocalStates local = LocalStateManager.LocalStates.None)
        {
            // Sets the agent's view and the plug-in's local record together so they agree. The
            // local state defaults to None, which clears a LockScreen left by an earlier call.
            AgentComm.State = state;
            LocalStateManager.GetInstance().UpdateState(new WorkStationInfo(state, SessionEndBehavior.None, "alice", "CORP", "", "", false));
            LocalStateManager.GetInstance().SetLocalState(local);
        }

        protected Dictionary<string, string> Perform(AuthenticationAction action, bool async, out bool failed, out string error, params string[] requested)
        {
            // Each call creates and initialises a new wrapper in _plugin, telling it whether the
            // host supports asynchronous answers.
            _plugin = new LogonContextWrapper();
            _plugin.Initialize(_host, new Dictionary<string, string> { { "SupportsAsynchronous", async.ToString() }, { "SupportsLaunchNextDevice", "true" } }, out _, out _);
            // Each entry is split at '=', so "UserID=alice" becomes key UserID with value alice.
            var info = requested.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            return _plugin.PerformAction(AuthenticationObject.NursingRover, action, info, out failed, out error);
        }

        /// <summary>
        /// Sends the full key set for Context 0, with alice and an editable user ID as defaults.
        /// HubUrl points at a loopback URL that the tests do not serve.
        /// </summary>
        protected Dictionary<string, string> Search(bool async, out bool failed, out string error, string user = "alice", string editable = "true") =>
            Perform(AuthenticationAction.Search, async, out failed, out error, "UserID=" + user, "UserIDEditable=" + editable, "SAMLAudience=aud", "Context=0", "HubUrl=http://127.0.0.1:9", "HubTopic=topic");

        /// <summary>
        /// Counts requests to /EpicAuthentication, which the tests use to tell whether, and how
        /// often, the plug-in authenticated.
        /// </summary>
        protected int EpicAuthentications => _env.Server.Requests.Count(r => r.StartsWith("/EpicAuthentication"));
    }

    public class WorkstationJobTests : HostedPluginTests
    {
        [Fact]
        public void WorkstationSignIn()
        {
            Workstation(WorkStationLockStates.Locked);
            var response = Search(async: true, out bool failed, out string error);
            Assert.False(failed, error);
            Assert.Equal("alice", response["ID"]);
            Assert.Equal(Assertion, response["SAMLToken"]);
            Assert.Equal(WorkStationLockStates.Unlock, AgentComm.State);
        }

        [Fact]
        public void BadgeTapSignIn()
        {
            Workstation(WorkStationLockStates.Locked);
            // PassiveLogin with Context 62 answers at once with IsAsynchronous, then reports each
            // badge later through ActionComplete.
            var response = Perform(AuthenticationAction.PassiveLogin, true, out bool failed, out _, "Context=62", "SAMLAudience=aud");
            Assert.False(failed);
            Assert.Equal("true", response["IsAsynchronous"]);

            File.WriteAllText(_taps, "BADGE-ALICE\n");
            // The completion from a tap arrives on the plug-in's own schedule, so the test waits
            // up to 20 seconds for it.
            Assert.True(_host.Completed.TryTake(out var tap, TimeSpan.FromSeconds(20)));
            Assert.Equal(AuthenticationResult.Success, tap.result);
            // The ID here is the one the server returns for the badge through
            // /getUserDetailsByRFID, not the user name that Search answers with.
            Assert.Equal("1001", tap.response["ID"]);
            Assert.Equal(Assertion, tap.response["SAMLToken"]);
            Assert.Contains(_env.Server.Requests, r => r.StartsWith("/getUserDetailsByRFID") && r.Contains("BADGE-ALICE"));

            // An unknown badge is no sign-in: the host hears Cancel, without a token.
            File.WriteAllText(_taps, "BADGE-NOBODY\n");
            Assert.True(_host.Completed.TryTake(out tap, TimeSpan.FromSeconds(20)));
            Assert.Equal(AuthenticationResult.Cancel, tap.result);
            Assert.Empty(tap.response);
            // The badge itself is a credential and stays out of the log.
            NLog.LogManager.Flush();
            Assert.DoesNotContain("BADGE-", File.ReadAllText(Path.Combine(_env.Directory, "MibeRen.Script", "DrareDor.log")));

            _plugin.StopAction();
            Assert.False(AgentComm.Monitoring);
            File.WriteAllText(_taps, "BADGE-ALICE\n");
            // The three-second wait shows only that nothing arrives within that window once
            // monitoring has stopped.
            Assert.False(_host.Completed.TryTake(out _, TimeSpan.FromSeconds(3)));

            // The plug-in stays loaded: a later badge session listens again.
            _plugin.PerformAction(AuthenticationObject.NursingRover, AuthenticationAction.PassiveLogin, new Dictionary<string, string> { { "Context", "62" } }, out _, out _);
            Assert.True(_host.Completed.TryTake(out tap, TimeSpan.FromSeconds(20)));
            Assert.Equal("1001", tap.response["ID"]);
        }

        [Fact]
        public void LoginResultReachesTheAgent()
        {
            Workstation(WorkStationLockStates.Locked);
            Search(async: true, out _, out _);

            ((IAuthenticationNETLoginResult)_plugin).LoginResult(false, 1, out bool tryAgain);
            Assert.False(tryAgain);
            Assert.Equal(WorkStationLockStates.Locked, LocalStateManager.GetInstance().GetState().State);
            Assert.Equal("alice", AppState.InvalidEpicUserId);
            Assert.Equal((false, 1), AgentComm.LastLoginResult);

            ((IAuthenticationNETLoginResult)_plugin).LoginResult(false, 7, out _);
            Assert.Equal((false, 7), AgentComm.LastLoginResult);
            Assert.Equal(LocalStateManager.LocalStates.AuthNotValidated, LocalStateManager.GetInstance().GetLocalState());

            ((IAuthenticationNETLoginResult)_plugin).LoginResult(true, 0, out _);
            Assert.Equal((true, 0), AgentComm.LastLoginResult);
            Assert.Equal("", AppState.InvalidEpicUserId);
            Assert.Equal(EpicStates.LoggedIn, EpicState.State);
            // Outside a Citrix session no transaction is posted.
            Assert.DoesNotContain(_env.Server.Requests, r => r.StartsWith("/AddTransaction"));
        }

        [Fact]
        public void SearchAnswersLaterWhenNoCredentialsAreWaiting()
        {
            // An unlocked workstation has no credentials waiting, so Search must answer later
            // through ActionComplete instead of authenticating now.
            Workstation(WorkStationLockStates.Unlocked);
            var response = Search(async: true, out bool failed, out _);
            Assert.False(failed);
            Assert.Equal("true", response["IsAsynchronous"]);
            Assert.Equal("true", response["LaunchNextDevice"]);
            Assert.Equal(0, EpicAuthentications);

            // The later answer, when the second factor fails, is no sign-in.
            Environment.SetEnvironmentVariable("STUB_AGENT_USER", "mallory");
            // Authenticate triggers the deferred answer. With the agent's user set to one the
            // server does not know, the host receives Cancel.
            AppState.WorkFlowHandler.Authenticate();
            Assert.True(_host.Completed.TryTake(out var later, TimeSpan.FromSeconds(20)));
            Assert.Equal(AuthenticationResult.Cancel, later.result);
            Environment.SetEnvironmentVariable("STUB_AGENT_USER", "alice");

            // A host that cannot wait gets the token at once.
            response = Search(async: false, out failed, out _);
            Assert.Equal(Assertion, response["SAMLToken"]);

            // A non-editable user ID is refused for Context 0, and the error text names the
            // context.
            Search(async: true, out failed, out string error, editable: "false");
            Assert.True(failed);
            Assert.Equal("UserID should be Editable for Context 0", error);
        }

        [Fact]
        public void WithoutAUserTheSignInWaitsForTheAppToBeUnsecured()
        {
            // With the local state at LockScreen, a search without a user fails and makes no
            // server authentication. Once the state is back to None, the same request signs in
            // alice.
            Workstation(WorkStationLockStates.Locked, LocalStateManager.LocalStates.LockScreen);
            var response = Search(async: false, out bool failed, out string error, user: "");
            Assert.True(failed);
            Assert.Equal(0, EpicAuthentications);
            Assert.EndsWith("MibeRen authentication failed.\n", error);

            Workstation(WorkStationLockStates.Locked);
            response = Search(async: false, out failed, out _, user: "");
            Assert.False(failed);
            Assert.Equal("alice", response["ID"]);
        }

        [Fact]
        public void TheAgentIsAskedAsOftenAsTheRetrySettingAllows()
        {
            Environment.SetEnvironmentVariable("STUB_AGENT_USER", "mallory");
            Workstation(WorkStationLockStates.Locked);
            // A user the server rejects makes Search fail after three /EpicAuthentication
            // requests, matching the MaxRetries value of 3 that TestEnvironment saves.
            Search(async: true, out bool failed, out _);
            Assert.True(failed);
            Assert.Equal(3, EpicAuthentications);
        }
    }
}
