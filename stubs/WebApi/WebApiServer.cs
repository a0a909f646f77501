// Stand-in for the product's web API (sign-in and accounts, installations, app config, VPN
// locations, favorites, smart widget, probe, and the GeoIP lookup the app config points at),
// which this machine cannot reach. It listens on 127.0.0.1 and answers the requests of the core's
// LorrevexWebApiClient with the JSON shapes that client reads; the app setting "WebApi.Host"
// points the client at it. Billing is not rebuilt: every account is answered as not paid (trial)
// and not expired, unless a test calls SetAccountStatus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Stubs.WebApi
{
    public sealed class WebApiServer : IDisposable
    {
        private class Account
        {
            public string Id, Email, Password, VpnAccessKey, VpnSecretKey;
            public bool Paid;
            public DateTimeOffset? ExpiresAt;
            public readonly HashSet<string> Favorites = new HashSet<string>();
            public bool Expired => ExpiresAt <= DateTimeOffset.UtcNow;
        }

        private class Answer
        {
            public int Status;
            public JToken Body;
            public byte[] File;
            public Account Account;
        }

        // A one-pixel PNG, served for every file the data names (flags, widget image).
        private static readonly byte[] Pixel = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
        private readonly HashSet<string> installations = new HashSet<string>();
        private readonly DateTimeOffset startedAt = DateTimeOffset.UtcNow;
        private readonly JObject data;

        public Uri Host { get; }

        /// <summary>
        /// Starts listening at the given address of this machine, e.g. http://127.0.0.1:8080/.
        /// </summary>
        public WebApiServer(Uri host)
        {
            Host = host;
            using (var stream = typeof(WebApiServer).Assembly.GetManifestResourceStream("WebApiStub.data.json"))
            using (var reader = new StreamReader(stream))
            {
                data = JObject.Parse(reader.ReadToEnd().Replace("{host}", Host.ToString()));
            }

            listener.Prefixes.Add(Host.ToString());
            listener.Start();
            new Thread(Listen) {IsBackground = true}.Start();
        }

        /// <summary>
        /// The billing state of an account: paid or trial, and when it ends (expired once past).
        /// </summary>
        public void SetAccountStatus(string email, bool paid, DateTimeOffset? expiresAt = null)
        {
            lock (sync)
            {
                accounts[email].Paid = paid;
                accounts[email].ExpiresAt = expiresAt;
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Answer answer;
            try
            {
                var request = context.Request;
                string text;
                using (var reader = new StreamReader(request.InputStream))
                {
                    text = reader.ReadToEnd();
                }

                var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                lock (sync)
                {
                    answer = Route(request, body);
                }
            }
            catch (Exception e)
            {
                answer = Error(500, -1, e.Message);
            }

            var response = context.Response;
            response.StatusCode = answer.Status;
            response.Headers["X-VpnLocations-Updated-At"] = startedAt.ToString("o");
            response.Headers["X-AppConfig-Updated-At"] = startedAt.ToString("o");
            if (answer.Account != null)
            {
                response.Headers["X-Account-Trial"] = answer.Account.Paid ? "false" : "true";
                response.Headers["X-Account-Expired"] = answer.Account.Expired ? "true" : "false";
                if (answer.Account.ExpiresAt.HasValue)
                {
                    response.Headers["X-Account-Expires-At"] = answer.Account.ExpiresAt.Value.ToString("o");
                }
            }

            var bytes = answer.File ?? Encoding.UTF8.GetBytes(answer.Body?.ToString() ?? string.Empty);
            response.ContentType = answer.File != null ? "image/png" : "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private Answer Route(HttpListenerRequest request, JObject body)
        {
            var path = request.Url.AbsolutePath.TrimStart('/');
            var call = request.HttpMethod + " " + path;
            if (request.HttpMethod == "GET" && path.StartsWith("files/"))
            {
                return new Answer {Status = 200, File = Pixel};
            }

            switch (call)
            {
                case "GET geoip":
                    var geoIp = (JObject) data["geoip"].DeepClone();
                    geoIp["ip"] = request.RemoteEndPoint?.Address.ToString();
                    return Ok(geoIp);
                case "GET api/app/config":
                    return Ok(new JObject {["data"] = new JObject {["config"] = data["config"]}});
                case "POST api/app/installations":
                    var installationId = (string) body["installationId"];
                    if (string.IsNullOrEmpty(installationId))
                    {
                        return Error(422, -1, "Validation failed", "installationId", "Installation id is required");
                    }

                    return installations.Add(installationId)
                        ? Ok(new JObject {["data"] = new JObject {["installation"] = body}}, 201)
                        : Error(409, -1, "Installation already exists");
                case "POST api/app/auth":
                    return Login(body);
                case "POST api/accounts/register":
                    return Register(body);
            }

            var token = request.Headers["Authorization"]?.Split(' ').Last();
            if (token == null || !sessions.TryGetValue(token, out var account))
            {
                return Error(401, -1, "Invalid session token");
            }

            if (call == "POST api/app/logout")
            {
                sessions.Remove(token);
                return Ok(new JObject(), 200, account);
            }

            if (account.Expired)
            {
                var expired = Error(401, -1, "Account expired");
                expired.Account = account;
                return expired;
            }

            if (call == "GET api/app/probe")
            {
                return Ok(new JObject(), 200, account);
            }

            if (call == "GET api/app/auth")
            {
                return Ok(new JObject {["data"] = new JObject {["user"] = User(account)}}, 200, account);
            }

            if (call == "GET api/app/smartwidgets/first")
            {
                return Ok(new JObject {["data"] = new JObject {["smartNotification"] = data["smartNotification"]}}, 200, account);
            }

            var parts = path.Split('/');
            if (parts.Length == 4 && parts[2] == "vpnlocations" && request.HttpMethod == "GET")
            {
                return Locations(account, parts[3].Split(','));
            }

            if (parts.Length == 5 && parts[2] == "vpnlocations" && parts[4] == "favorite")
            {
                var location = Location(parts[3]);
                if (location == null)
                {
                    return Error(404, -1, "No such location");
                }

                if (request.HttpMethod == "POST")
                {
                    return Ok(location, account.Favorites.Add(parts[3]) ? 201 : 200, account);
                }

                if (request.HttpMethod == "DELETE")
                {
                    return account.Favorites.Remove(parts[3])
                        ? Ok(new JObject(), 200, account)
                        : Error(404, -1, "Not a favorite location");
                }
            }

            return Error(404, -1, "Not found");
        }

        private Answer Login(JObject body)
        {
            if (!installations.Contains((string) body["installationId"] ?? string.Empty))
            {
                return Error(403, 1, "Unknown installation");
            }

            if (!accounts.TryGetValue((string) body["email"] ?? string.Empty, out var account))
            {
                return Error(401, 2, "Unknown email");
            }

            return account.Password == (string) body["password"]
                ? NewSession(account)
                : Error(401, 0, "Wrong email or password");
        }

        private Answer Register(JObject body)
        {
            var email = (string) body["email"] ?? string.Empty;
            var password = (string) body["password"] ?? string.Empty;
            if (!email.Contains("@"))
            {
                return Error(422, -1, "Validation failed", "email", "Email address is not valid");
            }

            if (password.Length < 6)
            {
                return Error(422, -1, "Validation failed", "password", "Password must have at least 6 characters");
            }

            if (!installations.Contains((string) body["installationId"] ?? string.Empty))
            {
                return Error(403, 1, "Unknown installation");
            }

            if (accounts.ContainsKey(email))
            {
                return Error(409, -1, "Account already exists");
            }

            var account = new Account
            {
                Id = Guid.NewGuid().ToString("N"),
                Email = email,
                Password = password,
                VpnAccessKey = Guid.NewGuid().ToString("N"),
                VpnSecretKey = Guid.NewGuid().ToString("N")
            };
            accounts[email] = account;
            return NewSession(account);
        }

        private Answer NewSession(Account account)
        {
            var token = Guid.NewGuid().ToString("N");
            sessions[token] = account;
            return Ok(new JObject
            {
                ["data"] = new JObject
                {
                    ["jwt"] = new JObject {["token"] = token},
                    ["user"] = User(account),
                    ["vpn"] = new JObject {["accessKey"] = account.VpnAccessKey, ["secretKey"] = account.VpnSecretKey},
                    ["userPreferences"] = new JObject
                    {
                        ["favoriteLocations"] = new JArray(account.Favorites.Select(id => new JObject {["objectId"] = id}))
                    }
                }
            }, 200, account);
        }

        private Answer Locations(Account account, string[] groups)
        {
            var result = new JObject();
            foreach (var group in groups)
            {
                switch (group)
                {
                    case "public":
                        result[group] = data["locations"];
                        break;
                    case "recommended":
                        result[group] = new JArray(data["recommended"].Select(id => Location((string) id)));
                        break;
                    case "nearest":
                        result[group] = Location((string) data["nearest"]);
                        break;
                    case "favorite":
                        result[group] = new JArray(account.Favorites.Select(Location));
                        break;
                    default:
                        return Error(404, -1, "Unknown location group " + group);
                }
            }

            return Ok(new JObject {["data"] = new JObject {["vpnlocations"] = result}}, 200, account);
        }

        private JToken Location(string id)
        {
            return data["locations"].FirstOrDefault(l => (string) l["objectId"] == id);
        }

        private static JObject User(Account account)
        {
            return new JObject {["objectId"] = account.Id, ["email"] = account.Email};
        }

        private static Answer Ok(JToken body, int status = 200, Account account = null)
        {
            return new Answer {Status = status, Body = body, Account = account};
        }

        /// <summary>
        /// {code, message}; a validation error (422) also lists the field and its message.
        /// </summary>
        private static Answer Error(int status, int code, string message, string field = null, string fieldMessage = null)
        {
            var body = new JObject {["code"] = code, ["message"] = message};
            if (field != null)
            {
                body["errors"] = new JArray(new JObject {["param"] = field, ["msg"] = fieldMessage});
            }

            return new Answer {Status = status, Body = body};
        }
    }
}
