using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace MibeRen.Epic.Shared
{
    public static class UtilFunctions
    {
        public static void EnsureDirPresent(string dir)
        {
            // CreateDirectory does nothing when the folder is already there.
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// The first IPv4 address of this host, as sent to the agent, the Citrix client and the
        /// server.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());

            return host.AddressList.First(x => x.AddressFamily == AddressFamily.InterNetwork).ToString();
        }

        /// <summary>
        /// Native buffers come back padded with NUL characters; they are dropped here.
        /// </summary>
        public static string RemoveNull(string value)
        {
            return value?.Replace("\0", string.Empty);
        }
    }

    /// <summary>
    /// The extension form of UtilFunctions.RemoveNull: a using static import does not bring in
    /// extension methods as plain names, so the two forms live in separate classes.
    /// </summary>
    public static class StringExtensions
    {
        public static string RemoveNull(this string value)
        {
            return UtilFunctions.RemoveNull(value);
        }
    }
}
