/*
 * Checks the plug-in's lifecycle and its declared inputs through the host interfaces. A
 * LogonContextWrapper is initialised with a RecordingHost and destroyed, and then its log file is
 * read back. A second test asks PrepareAction which request keys it needs for a direct action.
 */
using System.Collections.Generic;
using System.IO;
using DrareDor;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The host's side of the contract: records each ActionComplete.
    /// </summary>
    public class RecordingHost : IAuthenticationHostNET
    {
        /// <summary>
        /// A blocking collection lets a test wait for a completion that arrives asynchronously,
        /// using TryTake with a timeout instead of polling.
        /// </summary>
        public readonly System.Collections.Concurrent.BlockingCollection<(AuthenticationResult result, Dictionary<string, string> response)> Completed =
            new System.Collections.Concurrent.BlockingCollection<(AuthenticationResult, Dictionary<string, string>)>();

        public bool ActionComplete(AuthenticationResult result, Dictionary<string, string> response, string progId)
        {
            Completed.Add((result, response));
            return true;
        }
    }

    public class HostJobTests
    {
        [Fact]
        public void LoadInitialiseAndDestroy()
        {
            // The environment points ALLUSERSPROFILE at a fresh temp folder, so the log written
            // during Initialize lands under env.Directory.
            using (var env = new TestEnvironment())
            {
                IAuthenticationNET plugin = new LogonContextWrapper();
                Assert.True(plugin.Initialize(new RecordingHost(), new Dictionary<string, string> { { "SupportsAsynchronous", "true" } }, out string error, out _));
                Assert.Equal("", error);
                plugin.Destroy();

                // The log is read straight from disk, so buffered NLog output must be flushed
                // first or the assertion could see an incomplete file.
                NLog.LogManager.Flush();
                Assert.Contains("Initialize: version:DrareDor", File.ReadAllText(Path.Combine(env.Directory, "MibeRen.Script", "DrareDor.log")));
            }
        }

        [Fact]
        public void PrepareActionAsksForItsEightKeys()
        {
            IAuthenticationNET plugin = new LogonContextWrapper();
            Assert.True(plugin.PrepareAction(AuthenticationObject.NursingRover, AuthenticationAction.DirectAction, new Dictionary<string, string>(), out var needed, out string error));
            // Assert.Equal compares the keys as a sequence, so they must come back in exactly this
            // order.
            Assert.Equal(new[] { "UserID", "UserIDEditable", "SAMLAudience", "ParentWindowHandle", "Context", "HubUrl", "HubTopic", "SlingshotMode" }, needed.Keys);
            Assert.Equal(AuthDataRequirement.Optional, needed["Context"]);
            // Context is the only Optional key, and each of the other seven is
            // RequiredMayBeEditable.
            Assert.Equal(7, System.Linq.Enumerable.Count(needed.Values, v => v == AuthDataRequirement.RequiredMayBeEditable));
        }
    }
}
