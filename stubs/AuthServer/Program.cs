// Stand-in for the authentication server: starts it on 127.0.0.1 and serves until stopped.
using System;
using System.IO;
using System.Threading;

namespace AuthServer
{
    public static class Program
    {
        /// <summary>
        /// The port comes from AUTH_SERVER_PORT (default 5080), the data file from the first
        /// argument (default users.json beside the program).
        /// </summary>
        public static void Main(string[] args)
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("AUTH_SERVER_PORT"), out var p) ? p : 5080;
            string data = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json");
            using (var server = new AuthServer(data).Start(port))
            {
                Console.WriteLine("Authentication server stand-in on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
