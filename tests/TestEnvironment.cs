using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MibeRen.Epic.Shared;
using Xunit;

// The settings file, the registry and the process environment are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// A settings folder of the test's own under ALLUSERSPROFILE and, when asked, the
    /// authentication server stand-in on a free loopback port with the settings pointing at it.
    /// </summary>
    public class TestEnvironment : IDisposable
    {
        readonly string _old = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");

        public TestEnvironment(bool server = false)
        {
            Directory = Path.Combine(Path.GetTempPath(), "sec-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", Directory);
            if (server)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Server = new AuthServer.AuthServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json")).Start(port);
                ConfigHelper.SaveConfig(new ConfigModel { ServerUrl = Server.Url, ApplicationId = "app-id", ApplicationKey = "app-secret", MaxRetries = 3, EnableDiagnostics = true });
            }
        }

        public string Directory { get; }

        public string SettingsFile => Path.Combine(Directory, "MibeRen.Script", "settings.json");

        public AuthServer.AuthServer Server { get; }

        public void Dispose()
        {
            Server?.Dispose();
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", _old);
        }
    }
}
