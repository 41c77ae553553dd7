/*
 * Sends requests through the engine's HTTP wrappers to a local listener that answers with a
 * scripted sequence of status codes. This checks the retry behavior and how the answer is read.
 * LocalServer counts requests and answers the nth request with the nth code, reusing the last code
 * once the list runs out. Its reply body names the request's index. Run drives frames until the
 * request task ends, with a 10 second cap.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Libraries.Network;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Network
{
    [Collection("Engine")]
    public class HttpRequestTests
    {
        /// <summary>
        /// Runs frames until the task ends: the request finishes in the frame loop.
        /// </summary>
        private static void Run(Task task)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Each pass runs one frame and sleeps 1 ms. After 10 seconds without completion, the
            // assertion fails instead of the test hanging.
            while (!task.IsCompleted && watch.ElapsedMilliseconds < 10000)
            {
                Engine.RunFrame();
                Thread.Sleep(1);
            }
            Assert.True(task.IsCompleted);
            // Wait rethrows any fault of the request, wrapped in an AggregateException.
            task.Wait();
        }

        /// <summary>
        /// A server on this machine that answers each request with the next status code given.
        /// </summary>
        private sealed class LocalServer : System.IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public int Requests;
            public string LastBody;
            public string Url { get; }

            public LocalServer(params int[] codes)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = $"http://127.0.0.1:{port}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(async () =>
                {
                    // Serves requests until Dispose closes the listener. The pending
                    // GetContextAsync then throws, and the catch ends the task.
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await _listener.GetContextAsync(); }
                        catch { return; }
                        // Increment returns the new count, so the first request gets index 0. With
                        // codes (503, 200), request 0 gets 503, request 1 gets 200, and any later
                        // request also gets 200.
                        int index = Interlocked.Increment(ref Requests) - 1;
                        using (var reader = new System.IO.StreamReader(context.Request.InputStream))
                        {
                            LastBody = reader.ReadToEnd();
                        }
                        context.Response.StatusCode = codes[System.Math.Min(index, codes.Length - 1)];
                        // Putting the index in the body shows which attempt's reply was read: an
                        // answer of 1 means the reply to the retry.
                        byte[] body = Encoding.UTF8.GetBytes("{\"answer\":" + index + "}");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        [Fact]
        public void JsonPostToALocalServerIsRetriedAfterA503AndReadsTheAnswer()
        {
            using var server = new LocalServer(503, 200);
            // RetryCount 2 allows a second attempt after the 503. The JSON body must reach the
            // server again on that attempt, which LastBody confirms.
            var request = new UnityJsonHttpRequest(server.Url) { RetryCount = 2, RequestData = Encoding.UTF8.GetBytes("{\"q\":1}") };

            Run(request.Post());

            Assert.True(request.IsSuccess);
            Assert.Equal(200, request.ResponseCode);
            Assert.Equal(2, server.Requests);
            Assert.Equal("{\"q\":1}", server.LastBody);
            Assert.Equal("{\"answer\":1}", request.ResponseDataAsString);
        }

        [Fact]
        public void A404IsNotRetried()
        {
            // Retries are available, yet only one request reaches the server, so a 404 ends the
            // request at once.
            using var server = new LocalServer(404, 200);
            var request = new UnityHttpRequest(server.Url) { RetryCount = 3 };

            Run(request.Get());

            Assert.False(request.IsSuccess);
            Assert.Equal(404, request.ResponseCode);
            Assert.Equal(1, server.Requests);
        }
    }
}
