// Stand-in for the account service's web server (the MyDorvolia account API that the game's requests name, both of
// its hosts): not the server; a plain HTTP server on a free loopback port that holds no account. Every sign-in, login
// and link is refused as the service refuses an unknown account (a platform login: 404, no account for that identity;
// an e-mail sign-in: 401 invalid_credentials; a link or a token: 401, the stand-in issued no token), no account is
// created, and the other calls answer plainly: every e-mail and username is free, no account is found to confirm or
// reset, the validations check only that a field is given (and that a date is a date), analytics are accepted and
// nothing is stored. Replies are in the shape the game's request classes parse ({"success", "data"} or
// {"success", "message": {"code", "reason"}}).
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AccountService.StandIn
{
    public sealed class AccountServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();

        /// <summary>The server's base address, e.g. http://127.0.0.1:5123 (no trailing slash).</summary>
        public string Url { get; }

        /// <summary>Called with one line per answered request ("POST /v2/user/authenticate -> 401"), when set.</summary>
        public Action<string> Log { get; set; }

        AccountServer(int port)
        {
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(Serve);
        }

        /// <summary>Starts a server on a free loopback port; it answers until disposed.</summary>
        public static AccountServer Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new AccountServer(port);
        }

        public void Dispose() => _listener.Close();

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; } // closed
                _ = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            (int status, string reply) = Route(request.HttpMethod, path, request, body);

            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            try
            {
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
            Log?.Invoke($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
        }

        static (int, string) Route(string method, string path, HttpListenerRequest request, string body)
        {
            JObject json = null;
            if (method == "POST" || method == "PUT")
            {
                try { json = JObject.Parse(body); }
                catch (JsonException) { return Error(400, "body_malformed", "The body is not JSON."); }
            }

            switch (method + " " + path)
            {
                case "POST /v2/user/authenticate":
                    return Error(401, "invalid_credentials", "The e-mail or the password is incorrect.");
                case "POST /v2/auth/validatetoken":
                    return Error(401, "invalid_token", "The token is not valid.");
                case "POST /v2/user":
                    return Error(503, "account_creation_unavailable", "No account can be created on this server.");
                case "GET /v2/user/isemailavailable":
                    return Given(request.QueryString["email"]) ? Data("true") : Error(400, "email_required", "An e-mail is required.");
                case "GET /v2/user/isusernameavailable":
                    return Given(request.QueryString["username"]) ? Data("true") : Error(400, "username_required", "A username is required.");
                case "GET /v2/user/isaccountconfirmed":
                case "GET /v2/user/sendconfirmmail":
                case "PUT /v2/user/requestpasswordreset":
                    return Error(404, "not_found", "No account has this e-mail.");
                case "POST /v2/user/validate/email":
                    return Given((string)json["email"]) ? Data(null) : Error(400, "email_required", "An e-mail is required.");
                case "POST /v2/user/validate/password":
                    return Given((string)json["password"])
                        ? Data(null)
                        : (400, "{\"success\":false,\"message\":{\"codes\":[\"password_required\"],\"reasons\":[\"A password is required.\"]}}");
                case "POST /v2/user/validate/minimalage":
                    if (!Given((string)json["dob"])) return Error(400, "dob_required", "A date of birth is required.");
                    if (!Given((string)json["country_id"])) return Error(400, "country_id_required", "A country is required.");
                    if (!DateTime.TryParseExact((string)json["dob"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        return Error(400, "invalid_date", "The date of birth is not a date.");
                    return Data(null);
                case "POST /v2/analytics":
                    return Data(null);
            }

            if (method == "POST" && path.StartsWith("/v2/user/ingame/login/"))
                return Error(404, "unknown_user", "No account is linked to this identity.");
            if (method == "POST" && path.StartsWith("/v2/user/ingame/associate/"))
                return Error(401, "invalid_token", "The token is not valid.");
            return Error(404, "not_found", "No such resource.");
        }

        static bool Given(string value) => !string.IsNullOrWhiteSpace(value);

        static (int, string) Data(string dataJson)
            => (200, dataJson == null ? "{\"success\":true}" : "{\"success\":true,\"data\":" + dataJson + "}");

        static (int, string) Error(int status, string code, string reason)
            => (status, "{\"success\":false,\"message\":{\"code\":" + JsonConvert.ToString(code) + ",\"reason\":" + JsonConvert.ToString(reason) + "}}");
    }
}
