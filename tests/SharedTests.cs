/*
 * Tests the shared settings and error helpers. ConfigHelper is checked for saving and loading the
 * settings file in the per-test folder from TestEnvironment, for falling back to the registry, and
 * for its retry floor. ErrorHandler's CatchError overloads are checked for turning exceptions into
 * fallback values and for running their error and finally callbacks in order.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MibeRen.Epic.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own ALLUSERSPROFILE
        /// folder, and Dispose restores the earlier value.
        /// </summary>
        readonly TestEnvironment _env = new TestEnvironment();

        public void Dispose() => _env.Dispose();

        string SettingsFile => _env.SettingsFile;

        [Fact]
        public void SaveThenLoadKeepsTheWireNames()
        {
            var config = new ConfigModel { ApplicationId = "app-id", ApplicationKey = "app-key", ServerUrl = "https://auth-acme.example.test", DynamicClientId = "dyn-1", MaxRetries = 5 };
            Assert.True(ConfigHelper.SaveConfig(config));

            var json = JObject.Parse(File.ReadAllText(SettingsFile));
            Assert.Equal("app-id", (string)json["ApplicationKey"]);
            Assert.Equal("app-key", (string)json["SecretKey"]);
            Assert.Equal("https://auth-acme.example.test", (string)json["LaunchUrl"]);
            Assert.Equal("acme", (string)json["CompanyHostName"]);

            var loaded = ConfigHelper.LoadConfig();
            Assert.Equal("app-id", loaded.ApplicationId);
            Assert.Equal("app-key", loaded.ApplicationKey);
            Assert.Equal("https://auth-acme.example.test", loaded.ServerUrl);
            Assert.Equal(5u, ConfigHelper.GetRetryCount());

            // A settings file that cannot be written is not reported as saved.
            File.Delete(SettingsFile);
            // Creating a directory at the file's path makes the write fail, and SaveConfig must
            // return false rather than throw.
            Directory.CreateDirectory(SettingsFile);
            Assert.False(ConfigHelper.SaveConfig(config));
        }

        [Fact]
        public void DynamicClientIdFallsBackToTheRegistry()
        {
            // The installer's part: Mono cannot map the ACL's account names, so the key is made here.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\DrareDor").Dispose();
            ConfigHelper.SaveConfig(new ConfigModel { ServerUrl = "https://auth.example.test", DynamicClientId = "dyn-registry" });
            // Overwriting the file with only LaunchUrl removes DynamicClientId from it, so the
            // value LoadConfig returns must come from the registry.
            File.WriteAllText(SettingsFile, "{\"LaunchUrl\":\"https://auth.example.test\"}");

            Assert.Equal("dyn-registry", ConfigHelper.LoadConfig().DynamicClientId);
        }

        [Fact]
        public void MissingFileGivesDefaultsAndTheRetryFloor()
        {
            var loaded = ConfigHelper.LoadConfig();
            Assert.Null(loaded.ServerUrl);
            // With no file, GetRetryCount still gives 3, so an unset retry count never becomes
            // zero.
            Assert.Equal(3u, ConfigHelper.GetRetryCount());
        }
    }

    public class ErrorHandlerTests
    {
        static int Throw() => throw new InvalidOperationException();

        [Fact]
        public async Task FailuresGiveTheFallback()
        {
            // With no fallback, a failing Func yields default(int), which is 0. Given a fallback,
            // the fallback's result is returned instead.
            Assert.Equal(0, ErrorHandler.CatchError(Throw));
            Assert.Equal(7, ErrorHandler.CatchError(Throw, () => 7));
            Assert.Null(ErrorHandler.CatchError<string, string>(s => throw new InvalidOperationException(s), "x"));
            Assert.Equal(4, ErrorHandler.CatchError((int a, int b) => a + b, 1, 3));

            // A synchronous throw from a Task-returning call still gives something to await.
            await ErrorHandler.CatchError<string, bool, Task>((s, b) => throw new InvalidOperationException(), "x", true);
            // The async overload also catches an exception thrown after an await and returns
            // default(bool).
            Assert.False(await ErrorHandler.CatchErrorAsync(async () => { await Task.Yield(); return Throw() > 0; }));
        }

        [Fact]
        public void ActionsRunTheirErrorAndFinallySteps()
        {
            var steps = "";
            ErrorHandler.CatchError(() => { steps += "a"; Throw(); }, () => steps += "e", () => steps += "f");
            ErrorHandler.CatchError(() => { steps += "b"; }, () => steps += "e", () => steps += "f");
            ErrorHandler.CatchError(s => steps += s, "c");
            ErrorHandler.CatchError(() => { Throw(); });
            // The trace proves the order. The error step runs before finally, and finally also
            // runs when nothing throws. A throwing action with no callbacks adds nothing and does
            // not escape.
            Assert.Equal("aefbfc", steps);
        }
    }
}
