/*
 * Runs the account service's requests against a local HTTP listener that records one request and
 * answers it with a fixed status and body. Each test builds a LocalServer, which takes a free
 * port, starts listening and maps the service's hosts to its URL. The test then awaits a service
 * call through Within, which drives engine frames until the task ends. The assertions read both
 * the parsed response and what the listener captured: path, method, body and the X-Api-Key header.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Drasario.GCU3.Network;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3Rest
{
    // The account service is reached on this machine only: each test answers from a listener on a free local port
    // and points the service's hosts (named by the game's requests) at it through the web stand-in's address map.
    [Collection("Engine")]
    public class AccountServiceTests
    {
        // The requests end in the engine's frame loop: an engine that an earlier test's game quit runs again.
        public AccountServiceTests() => UnityEngine.StandIn.Engine.Reset();

        /// <summary>
        /// Serves exactly one request: the background task takes a single context and then ends, so
        /// a second call to the same server would get no answer.
        /// </summary>
        sealed class LocalServer : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            public string Path, Method, Body, ApiKey;
            public readonly string Url;

            public LocalServer(int status, string reply)
            {
                int port = FreePort();
                Url = $"http://127.0.0.1:{port}";
                // HttpListener prefixes must end in a slash, and Url has none, so one is added
                // here.
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                // The task is discarded. If the listener is closed before any request comes, the
                // awaited GetContextAsync fails and the task ends with nobody observing it.
                _ = Task.Run(async () =>
                {
                    var context = await _listener.GetContextAsync();
                    // The captured fields are set before the reply is written, so they already
                    // hold their values when the client receives the answer and the test reads
                    // them.
                    Path = context.Request.Url.PathAndQuery;
                    Method = context.Request.HttpMethod;
                    ApiKey = context.Request.Headers["X-Api-Key"];
                    using (var reader = new StreamReader(context.Request.InputStream)) Body = reader.ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    // Status and content type are set before the body is written, because the
                    // headers go out with the first write to the output stream.
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    // No Content-Length is set, so closing the response is what marks the end of
                    // the body for the client.
                    context.Response.Close();
                });
                // The hosts are mapped only after the listener has started, so the service's
                // request always finds it accepting.
                MapServiceHostsTo(Url);
            }

            public void Dispose() => _listener.Close();
        }

        // The requests name two hosts of the service.
        static void MapServiceHostsTo(string url)
        {
            WebAddressMap.Set(UrlPaths.DORVOLIA_DOMAIN_NAME, url);
            WebAddressMap.Set("https://accounts-service.example", url);
        }

        static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused loopback port. The listener is
            // stopped at once, so the port is known to be free only at that moment.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        // The request ends in the engine's frame loop, so frames run while it is awaited.
        static Task<T> Within<T>(Task<T> task)
        {
            // RunUntil checks the predicate as frames run, with a limit of 20000. The 1 ms sleep
            // gives the HTTP exchange on other threads time to progress. If the limit passes, the
            // assertion fails; otherwise the completed task is returned, so the caller's await
            // finishes at once.
            Assert.True(UnityEngine.StandIn.Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return task.IsCompleted; }, 20000));
            return task;
        }

        [Fact]
        public async Task Token_check_posts_the_token_and_reads_the_account_details()
        {
            using var server = new LocalServer(200, "{\"success\":true,\"data\":{\"is_active\":true,\"username\":\"pilot\"}}");

            var response = await Within(DorvoliaService.Instance.TokenInfo("abc"));

            Assert.True(response.IsSuccess);
            Assert.True(response.Response.data.is_active);
            Assert.Equal("pilot", response.Response.data.username);
            Assert.Equal("/v2/auth/validateToken", server.Path);
            Assert.Equal("POST", server.Method);
            Assert.Contains("\"token\":\"abc\"", server.Body);
            Assert.False(string.IsNullOrEmpty(server.ApiKey));
        }

        [Fact]
        public async Task Refused_sign_in_reads_the_reason_code()
        {
            // A 401 with a structured message: the code string becomes INVALID_CREDENTIALS, and
            // because the server did answer, this is not a network error.
            using var server = new LocalServer(401, "{\"success\":false,\"message\":{\"code\":\"invalid_credentials\",\"reason\":\"Wrong password\"}}");

            var response = await Within(DorvoliaService.Instance.AuthenticateUser(new AuthenticateRequestDTO { email = "a@b.c", password = "x" }));

            Assert.False(response.IsSuccess);
            Assert.False(response.IsNetworkError);
            Assert.Equal(AuthenticateRequest.AuthenticateUserError.INVALID_CREDENTIALS, response.FunctionalErrorCode);
            Assert.Equal("/v2/user/authenticate", server.Path);
        }

        [Fact]
        public async Task Email_availability_escapes_the_address_in_the_query()
        {
            using var server = new LocalServer(200, "{\"success\":true,\"data\":true}");

            // The plus sign and the at sign must be percent-escaped, giving %2B and %40. The path
            // is lowercased before comparing, so the test accepts either case in the hex digits.
            var response = await Within(DorvoliaService.Instance.IsEmailAvailable("a+b@c.d"));

            Assert.True(response.IsSuccess);
            Assert.True(response.Response.data);
            Assert.Equal("/v2/user/isemailavailable?email=a%2bb%40c.d", server.Path.ToLowerInvariant());
        }

        [Fact]
        public async Task Password_refusal_gives_the_failed_rule_and_its_reason()
        {
            // The refusal gives its codes and reasons as parallel arrays. The code becomes the
            // error enum, and the reasons come back unchanged.
            using var server = new LocalServer(400, "{\"success\":false,\"message\":{\"codes\":[\"password_too_short\"],\"reasons\":[\"At least 8 characters\"]}}");

            var response = await Within(DorvoliaService.Instance.ValidatePasswordRequirements(new ValidatePasswordRequirementsRequestDTO { password = "x" }));

            Assert.False(response.IsSuccess);
            Assert.Equal(ValidatePasswordRequirementsRequest.ValidatePasswordRequirementsError.PASSWORD_TOO_SHORT, response.FunctionalErrorCode);
            Assert.Equal(new[] { "At least 8 characters" }, response.Response.Reasons);
        }

        [Fact]
        public async Task Refused_creation_whose_body_is_no_reason_is_an_unknown_error()
        {
            // A plain-text body has no code to read, so the error is UNKNOWN. The server still
            // replied, so IsNetworkError stays false.
            using var server = new LocalServer(503, "Service Unavailable");

            var response = await Within(DorvoliaService.Instance.CreateUser(new CreateUserRequestDTO { user = new UserCreationDetailsDTO { email = "a@b.c" }, password = "x" }));

            Assert.False(response.IsSuccess);
            Assert.False(response.IsNetworkError);
            Assert.Equal(CreateUserRequest.CreateUserError.UNKNOWN, response.FunctionalErrorCode);
        }

        [Fact]
        public async Task No_server_is_a_network_error()
        {
            // There is no LocalServer here: the hosts point at a port just found free and left
            // unbound, so the connection fails.
            MapServiceHostsTo($"http://127.0.0.1:{FreePort()}");

            var response = await Within(DorvoliaService.Instance.IsAccountConfirmed("a@b.c"));

            Assert.True(response.IsNetworkError);
            Assert.False(response.IsSuccess);
        }
    }
}
