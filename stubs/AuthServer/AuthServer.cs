// Stand-in for the authentication server the plug-in talks to: the routes of IMiberenApi plus
// /EpicAuthentication and /AddTransaction, answered on 127.0.0.1 from a users data file (user
// ids and names, PIN, badges, an enrolled fingerprint sample, what the phone answers). Every
// answer is computed from the request and that data. An assertion is base64 of a small
// SAML-like XML naming the user and the audience.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace AuthServer
{
    public class AuthServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly string _dataDir;
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();

        /// <summary>
        /// Every request, as "route body", in the order received.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        public AuthServer(string dataFile)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            _dataDir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
        }

        public string Url { get; private set; }

        public AuthServer Start(int port)
        {
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(ListenAsync);
            return this;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var route = context.Request.Url.AbsolutePath.TrimEnd('/');
                var content = new StreamContent(context.Request.InputStream);
                if (context.Request.ContentType != null)
                    content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
                JObject reply = route.Equals("/ProcessBiometric", StringComparison.OrdinalIgnoreCase)
                    ? await ProcessBiometric(route, content)
                    : Route(route, context.Request.Headers, Parse(route, await content.ReadAsStringAsync()));
                if (reply == null)
                {
                    response.StatusCode = route.Equals("/AddTransaction", StringComparison.OrdinalIgnoreCase) ? 401 : 404;
                }
                else
                {
                    var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    response.ContentType = "application/json";
                    await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            response.Close();
        }

        private JObject Parse(string route, string body)
        {
            lock (Requests)
                Requests.Add(route + " " + body);
            return string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
        }

        private JObject Route(string route, System.Collections.Specialized.NameValueCollection headers, JObject body)
        {
            switch (route.ToLowerInvariant())
            {
                case "/login/loginasync": return Login(body);
                case "/getuserauthfactorslist": return Factors(body);
                case "/getappauthsettings": return AppSettings();
                case "/initializefinger": return InitializeFinger(body);
                case "/authenticate": return Authenticate(body);
                case "/notifyuserforotp": return Notify(body);
                case "/getuserdetailsbyrfid": return UserByBadge(body);
                case "/authenticaterfid": return AuthenticateBadge(body);
                case "/epicauthentication": return EpicAuthentication(body);
                case "/addtransaction": return AddTransaction(headers);
                default: return null;
            }
        }

        private IEnumerable<JObject> Users => _data["users"].Children<JObject>();

        /// <summary>
        /// A user by server id, sign-in name or unique id, ignoring case.
        /// </summary>
        private JObject FindUser(string name)
        {
            return string.IsNullOrEmpty(name) ? null : Users.FirstOrDefault(u =>
                new[] { "id", "userName", "uniqueUserId" }.Any(k => string.Equals((string)u[k], name, StringComparison.OrdinalIgnoreCase)));
        }

        private JObject FindByBadge(string badge)
        {
            return string.IsNullOrEmpty(badge) ? null : Users.FirstOrDefault(u => u["badges"]?.Values<string>().Contains(badge) == true);
        }

        private static string Assertion(JObject user, string audience)
        {
            var xml = $"<Assertion><Subject>{SecurityElement.Escape((string)user["userName"])}</Subject><Audience>{SecurityElement.Escape(audience ?? string.Empty)}</Audience></Assertion>";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        }

        private static JObject Result(bool ok, JObject user, string audience, string failure)
        {
            return ok
                ? new JObject { ["response_code"] = 1, ["response_text"] = "Success", ["id"] = user["id"], ["SamlAssertion"] = Assertion(user, audience) }
                : new JObject { ["response_code"] = 0, ["response_text"] = failure };
        }

        private bool KnownApplication(string applicationKey, string secretKey)
        {
            var app = _data["application"];
            return applicationKey == (string)app["applicationKey"] && secretKey == (string)app["secretKey"];
        }

        private JObject Login(JObject body)
        {
            var user = FindUser((string)body["Username"]);
            if (!KnownApplication((string)body["ApplicationKey"], (string)body["SecretKey"]) || user == null)
                return new JObject { ["UniqueUserId"] = "", ["error"] = "invalid_grant", ["error_description"] = "Unknown application or user" };
            if ((bool?)user["locked"] == true)
                return new JObject { ["UniqueUserId"] = "", ["error"] = "locked" };
            return new JObject { ["UniqueUserId"] = user["uniqueUserId"], ["UserId"] = user["id"], ["userName"] = user["userName"] };
        }

        private JObject Factors(JObject body)
        {
            var user = FindUser((string)body["Username"]);
            var factors = new JArray((user?["factors"] ?? new JArray()).Select(f => new JObject { ["AuthFactor"] = f }));
            return new JObject { ["UserAuthFactor"] = factors, ["Code"] = user == null ? 0 : 1, ["Message"] = user == null ? "User not found" : "Success" };
        }

        private JObject AppSettings()
        {
            return new JObject
            {
                ["code"] = 1,
                ["isActive"] = true,
                ["applicationPolicy"] = new JObject { ["policyAuthfactors"] = _data["policy"] },
                ["biometricConfiguration"] = new JObject { ["finger"] = _data["finger"] }
            };
        }

        private JObject InitializeFinger(JObject body)
        {
            var user = FindUser((string)body["User"]);
            if (user == null || string.IsNullOrEmpty((string)body["ClientKey"]))
                return new JObject { ["Code"] = 0, ["Message"] = "Unknown user or client key" };
            var sessionId = Guid.NewGuid().ToString();
            lock (_sessions)
                _sessions[sessionId] = (string)user["id"];
            return new JObject { ["Code"] = 1, ["Message"] = "Success", ["SessionId"] = sessionId, ["SharedKey"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) };
        }

        /// <summary>
        /// 6 is a push, answered by the phone from the data; 7 a typed PIN; 16 the code the phone
        /// sent over Bluetooth.
        /// </summary>
        private JObject Authenticate(JObject body)
        {
            var user = FindUser((string)body["user_name"]);
            var phone = user?["phone"];
            string code = (string)body["Totp"];
            switch ((int?)body["PushType"])
            {
                case 6:
                    return Result((string)phone?["push"] == "approve", user, (string)body["SamlAudience"], "Push request denied");
                case 16:
                    return Result(!string.IsNullOrEmpty(code) && code == (string)phone?["bleCode"], user, (string)body["SamlAudience"], "Invalid code");
                default:
                    return Result(!string.IsNullOrEmpty(code) && code == (string)user?["pin"], user, (string)body["SamlAudience"], "Invalid PIN");
            }
        }

        private JObject Notify(JObject body)
        {
            var user = FindUser((string)body["UniqueUserId"]);
            bool hasPhone = user?["phone"] != null;
            return new JObject { ["response_code"] = hasPhone ? 1 : 0, ["send_notification"] = hasPhone ? "sent" : "none" };
        }

        private JObject UserByBadge(JObject body)
        {
            var user = FindByBadge((string)body["authentication_id"]);
            if (user == null)
                return new JObject { ["response_code"] = 0, ["response_text"] = "Badge not enrolled" };
            return new JObject
            {
                ["response_code"] = 1,
                ["id"] = user["id"],
                ["response_data"] = new JObject { ["Username"] = user["userName"], ["UniqueUserid"] = user["uniqueUserId"] }
            };
        }

        private JObject AuthenticateBadge(JObject body)
        {
            var user = FindByBadge((string)body["authentication_id"]);
            var expected = FindUser((string)body["user_name"]);
            var reply = Result(user != null && (expected == null || expected == user), user, (string)body["SamlAudience"], "Badge not enrolled for this user");
            reply["response_data"] = new JObject { ["UserName"] = user?["userName"], ["UniqueUserId"] = user?["uniqueUserId"] }.ToString(Formatting.None);
            return reply;
        }

        private JObject EpicAuthentication(JObject body)
        {
            var user = FindUser((string)body["user_name"]);
            return Result(user != null, user, (string)body["SamlAudience"], "User not found");
        }

        private JObject AddTransaction(System.Collections.Specialized.NameValueCollection headers)
        {
            return KnownApplication(headers["ApplicationKey"], headers["SecretKey"])
                ? new JObject { ["response_code"] = 1, ["response_text"] = "Success" }
                : null;
        }

        /// <summary>
        /// The capture must equal the user's enrolled sample, within the session the key
        /// exchange opened for that user.
        /// </summary>
        private async Task<JObject> ProcessBiometric(string route, HttpContent content)
        {
            var parts = await content.ReadAsMultipartAsync();
            JObject request = null;
            byte[] capture = null;
            foreach (var part in parts.Contents)
            {
                var name = part.Headers.ContentDisposition?.Name?.Trim('"');
                if (name == "processBiometrics")
                    request = Parse(route, await part.ReadAsStringAsync());
                else if (name == "biometricdata")
                    capture = await part.ReadAsByteArrayAsync();
            }
            var user = FindUser((string)request?["user_name"]);
            string sessionUser = null;
            lock (_sessions)
                _sessions.TryGetValue((string)request?["application_parameters"]?["biometric_session_id"] ?? string.Empty, out sessionUser);
            var sample = user?["fingerprint"] == null ? null : File.ReadAllBytes(Path.Combine(_dataDir, (string)user["fingerprint"]));
            bool match = sessionUser == (string)user?["id"] && sample != null && capture != null && sample.SequenceEqual(capture);
            return Result(match, user, (string)request?["SamlAudience"], "Fingerprint does not match");
        }
    }
}
