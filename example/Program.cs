// The host program's part, for trying the plug-in: it creates the class the host creates (by
// ProgId), hands in a host that prints each ActionComplete, and calls Initialize, PrepareAction,
// PerformAction, LoginResult, StopAction and Destroy in the host's order, printing each answer.
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Prints each completion and releases Completed once, so Main can count completions by waiting
    /// on the semaphore.
    /// </summary>
    public class Host : IAuthenticationHostNET
    {
        /// <summary>
        /// The count starts at zero, so a Wait blocks until the first ActionComplete. Completions
        /// that arrive before Main waits are counted, not lost.
        /// </summary>
        public readonly SemaphoreSlim Completed = new SemaphoreSlim(0);

        public bool ActionComplete(AuthenticationResult result, Dictionary<string, string> response, string progId)
        {
            Console.WriteLine($"ActionComplete: {result} from {progId}");
            Program.Print(response);
            Completed.Release();
            return true;
        }
    }

    public static class Program
    {
        const string Usage = @"Example [ACTION] [key=value ...] [options]
  ACTION       Search, DirectAction or PassiveLogin; key=value pairs are its requested info
  --context key=value   context info for Initialize (default SupportsAsynchronous=true,
                        SupportsSynchronous=true, SupportsLaunchNextDevice=true)
  --wait N              seconds to wait for ActionComplete when the answer is asynchronous (60)
  --taps N              how many ActionComplete to wait for (1)
  --login-result true|false[:CODE]   report the host's sign-in result after the action";

        public static void Print(Dictionary<string, string> values)
        {
            // A null dictionary prints nothing instead of throwing.
            foreach (var pair in values ?? new Dictionary<string, string>())
                Console.WriteLine($"  {pair.Key} = {pair.Value}");
        }

        public static int Main(string[] args)
        {
            string action = null, loginResult = null;
            int wait = 60, taps = 1;
            // These entries serve both Initialize and PrepareAction; --context adds to them or
            // overrides them.
            var context = new Dictionary<string, string> { { "SupportsAsynchronous", "true" }, { "SupportsSynchronous", "true" }, { "SupportsLaunchNextDevice", "true" } };
            var requested = new Dictionary<string, string>();
            // Options that take a value consume the next argument. An option given last, or a
            // second bare word, falls through to usage and exit code 2. Example: 'Search --wait'
            // prints usage and returns 2.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "--context" && i + 1 < args.Length) Put(context, args[++i]);
                else if (arg == "--wait" && i + 1 < args.Length) wait = int.Parse(args[++i]);
                else if (arg == "--taps" && i + 1 < args.Length) taps = int.Parse(args[++i]);
                else if (arg == "--login-result" && i + 1 < args.Length) loginResult = args[++i];
                else if (arg.Contains("=")) Put(requested, arg);
                else if (action == null && !arg.StartsWith("-")) action = arg;
                else { Console.Error.WriteLine(Usage); return 2; }
            }

            // CreateObject throws if no class is registered under this ProgId.
            var plugin = (IAuthenticationNET)Microsoft.VisualBasic.Interaction.CreateObject("COM.MIBEREN.EPIC");
            var host = new Host();

            // The result is printed, and the run goes on whether or not Initialize succeeded.
            bool initialized = plugin.Initialize(host, context, out string error, out bool persistent);
            Console.WriteLine($"Initialize: {initialized} persistent={persistent} error={Shown(error)}");

            // With no action, only Search is prepared. Enum.Parse here is case-sensitive, so
            // 'search' throws.
            var authAction = action == null ? AuthenticationAction.Search : (AuthenticationAction)Enum.Parse(typeof(AuthenticationAction), action);
            plugin.PrepareAction(AuthenticationObject.NursingRover, authAction, context, out var needed, out error);
            Console.WriteLine("PrepareAction needs:");
            foreach (var pair in needed)
                Console.WriteLine($"  {pair.Key} ({pair.Value})");

            if (action != null)
            {
                // requested holds the key=value arguments, passed as the action's requested info.
                var response = plugin.PerformAction(AuthenticationObject.NursingRover, authAction, requested, out bool failed, out error);
                Console.WriteLine($"PerformAction {action}: failed={failed} error={Shown(error)}");
                Print(response);
                // Waiting happens only when the response marks itself asynchronous; otherwise the
                // answer is already in response.
                if (response.TryGetValue("IsAsynchronous", out var async) && async == "true")
                {
                    // Each completion gets its own timeout, and the first miss stops waiting.
                    // Example: --taps 3 --wait 10 waits at most 30 s in all.
                    for (int tap = 0; tap < taps; tap++)
                    {
                        if (!host.Completed.Wait(TimeSpan.FromSeconds(wait)))
                        {
                            Console.WriteLine($"No ActionComplete within {wait} s");
                            break;
                        }
                    }
                }
                if (loginResult != null)
                {
                    // 'false:5' reports failure with code 5, and a bare 'true' sends code 0. The
                    // cast throws if the plug-in lacks this interface.
                    var parts = loginResult.Split(':');
                    ((IAuthenticationNETLoginResult)plugin).LoginResult(bool.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0, out bool tryAgain);
                    Console.WriteLine($"LoginResult: tryAgain={tryAgain}");
                }
                // StopAction follows only a performed action, while Destroy always runs.
                plugin.StopAction();
                Console.WriteLine("StopAction");
            }
            plugin.Destroy();
            Console.WriteLine("Destroy");
            return 0;
        }

        static void Put(Dictionary<string, string> values, string pair)
        {
            // The pair is split at the first '=', so 'a=b=c' stores key a with value b=c. A
            // repeated key keeps the last value.
            int at = pair.IndexOf('=');
            values[pair.Substring(0, at)] = pair.Substring(at + 1);
        }

        /// <summary>
        /// The plug-in separates the error code from its text with BEL; it is shown as &lt;BEL&gt;.
        /// </summary>
        static string Shown(string error) => error?.Replace("\a", "<BEL>");
    }
}
