// Stand-in server for Google sign-in (authorize, token, userinfo, revoke), the Drive v3,
// Calendar v3 and People v1 calls the program makes, and the licence server (which always
// refuses). Serves from a data folder on 127.0.0.1; tests may run it in-process. Not Google's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GoogleStandIn
{
    public sealed partial class GoogleStandInServer : IDisposable
    {
        private const int AccessTokenLifetimeSeconds = 3600;

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFolder;
        private readonly string _accountEmail;
        private readonly ConcurrentDictionary<string, string> _codes = new();
        private readonly ConcurrentDictionary<string, (string Email, DateTime ExpiresAt)> _accessTokens = new();
        private readonly ConcurrentDictionary<string, string> _refreshTokens = new();

        /// <summary>When set, the authorization endpoint answers error=access_denied.</summary>
        public bool RefuseAuthorization { get; set; }

        /// <summary>How many of the next People API requests get 503 (to try the client's retry).</summary>
        public int PeopleFailuresToServe
        {
            get => Math.Max(0, Volatile.Read(ref _peopleFailuresToServe));
            set => Volatile.Write(ref _peopleFailuresToServe, value);
        }

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";
        public string DataFolder => _dataFolder;

        public GoogleStandInServer(string dataFolder, int port = 0, string accountEmail = null)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            string accountFile = Path.Combine(_dataFolder, "account.txt");
            _accountEmail = accountEmail ?? (File.Exists(accountFile) ? File.ReadAllText(accountFile).Trim() : null)
                ?? throw new ArgumentException("No account: give an email or put account.txt in the data folder.");
            Port = port > 0 ? port : FreePort();
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch { return; }
                    _ = Task.Run(() => Serve(ctx));
                }
            });
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                switch (path)
                {
                    case "/o/oauth2/v2/auth": Authorize(ctx); break;
                    case "/token": Token(ctx); break;
                    case "/oauth2/v3/userinfo": UserInfo(ctx); break;
                    case "/revoke": Revoke(ctx); break;
                    case "/api/activate":
                    case "/api/deactivate":
                        WriteJson(ctx, 200, new JObject
                        {
                            ["valid"] = false,
                            ["message"] = "This licence server stand-in refuses every licence key."
                        });
                        break;
                    default:
                        if (!ServeApi(ctx, path))
                            WriteJson(ctx, 404, Error(404, "Not found: " + path));
                        break;
                }
            }
            catch (Exception ex)
            {
                try { WriteJson(ctx, 500, Error(500, ex.Message)); } catch { }
            }
        }

        // ── Sign-in ───────────────────────────────────────────────────────────

        private void Authorize(HttpListenerContext ctx)
        {
            // Unlike Google, which shows a sign-in and consent page and checks redirect_uri
            // against the client's registered addresses, this answers at once with a redirect for
            // the configured account and accepts any redirect_uri and scope.
            var q = ctx.Request.QueryString;
            string redirect = q["redirect_uri"];
            if (string.IsNullOrEmpty(redirect) || q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"]))
            {
                WriteJson(ctx, 400, new JObject { ["error"] = "invalid_request" });
                return;
            }

            string target;
            if (RefuseAuthorization)
            {
                target = "error=access_denied";
            }
            else
            {
                string code = NewSecret();
                // Codes here stay valid until redeemed, whereas Google's authorization codes are
                // short-lived and expire after a few minutes.
                _codes[code] = _accountEmail;
                target = "code=" + Uri.EscapeDataString(code);
            }
            if (q["state"] != null)
                target += "&state=" + Uri.EscapeDataString(q["state"]);

            ctx.Response.StatusCode = 302;
            ctx.Response.RedirectLocation = redirect + (redirect.Contains('?') ? "&" : "?") + target;
            ctx.Response.Close();
        }

        private void Token(HttpListenerContext ctx)
        {
            var form = ReadForm(ctx.Request);
            form.TryGetValue("grant_type", out string grant);
            string email = null;
            string refreshToken = null;

            // Neither client_id nor client_secret is read here, unlike Google's token endpoint,
            // which rejects a request with an unknown client. A PKCE code_verifier is also
            // ignored.
            if (grant == "authorization_code" && form.TryGetValue("code", out string code) && _codes.TryRemove(code, out email))
            {
                refreshToken = NewSecret();
                _refreshTokens[refreshToken] = email;
            }
            else if (grant == "refresh_token" && form.TryGetValue("refresh_token", out string refresh))
            {
                _refreshTokens.TryGetValue(refresh, out email);
            }

            if (email == null)
            {
                WriteJson(ctx, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Bad Request" });
                return;
            }

            string accessToken = NewSecret();
            _accessTokens[accessToken] = (email, DateTime.UtcNow.AddSeconds(AccessTokenLifetimeSeconds));
            var answer = new JObject
            {
                ["access_token"] = accessToken,
                ["expires_in"] = AccessTokenLifetimeSeconds,
                ["token_type"] = "Bearer",
                ["scope"] = "https://mail.google.com/ openid email"
            };
            if (refreshToken != null)
                answer["refresh_token"] = refreshToken;
            WriteJson(ctx, 200, answer);
        }

        private void UserInfo(HttpListenerContext ctx)
        {
            string email = RequireBearer(ctx);
            if (email == null) return;
            // Here sub is the first 20 hex digits of the SHA-256 of the email, not the numeric
            // account id that Google returns.
            WriteJson(ctx, 200, new JObject { ["sub"] = Hash(email), ["email"] = email, ["email_verified"] = true });
        }

        private void Revoke(HttpListenerContext ctx)
        {
            var form = ReadForm(ctx.Request);
            string token = ctx.Request.QueryString["token"] ?? (form.TryGetValue("token", out string t) ? t : null);
            // Only the token that was sent is dropped. Google revokes an access token together
            // with its refresh token, but here a refresh token keeps working after its access
            // token is revoked.
            bool known = token != null && (_accessTokens.TryRemove(token, out _) | _refreshTokens.TryRemove(token, out _));
            WriteJson(ctx, known ? 200 : 400, known ? new JObject() : new JObject { ["error"] = "invalid_token" });
        }

        /// <summary>The account of the request's bearer token, or null after answering 401.</summary>
        private string RequireBearer(HttpListenerContext ctx)
        {
            string header = ctx.Request.Headers["Authorization"] ?? string.Empty;
            string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
            if (token != null && _accessTokens.TryGetValue(token, out var info) && info.ExpiresAt > DateTime.UtcNow)
                return info.Email;

            WriteJson(ctx, 401, Error(401, "Request had invalid authentication credentials."));
            return null;
        }

        // ── Plumbing ──────────────────────────────────────────────────────────

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            var form = new Dictionary<string, string>();
            if (!request.HasEntityBody) return form;
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            foreach (string pair in reader.ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    form[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return form;
        }

        private static JObject Error(int code, string message) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };

        private static void WriteJson(HttpListenerContext ctx, int status, JToken body) =>
            WriteBytes(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));

        private static void WriteBytes(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string NewSecret() =>
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

        private static string Hash(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 20);

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
