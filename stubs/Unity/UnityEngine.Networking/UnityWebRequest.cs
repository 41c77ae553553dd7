// Stand-in for the Unity engine (UnityEngine.Networking.UnityWebRequest, UnityWebRequestAsyncOperation): not the
// engine; a request is sent for real with System.Net.Http on a worker thread (a file:// URL or a local path is read
// from disk, and an asset-bundle request for a registered bundle gets that bundle). Its operation finishes on the
// engine stand-in's main-thread SynchronizationContext (in the frame loop) when the engine runs, else on the
// sender's context, else at once. An address that the game names is sent where WebAddressMap points it (a local
// server for a run or a test). Results and error texts follow the engine's: "Request timeout", "Request
// aborted", "Cannot resolve destination host", "Cannot connect to destination host", "HTTP/1.1 404 Not Found".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        private static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _responseHeaders;
        private CancellationTokenSource _cancellation;
        private UnityWebRequestAsyncOperation _operation;
        private bool _aborted;
        private bool _disposed;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { this.uri = uri; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(Uri uri, string method) { this.uri = uri; this.method = method; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public Uri uri
        {
            get => string.IsNullOrEmpty(url) ? null : new Uri(url, UriKind.RelativeOrAbsolute);
            set => url = value?.OriginalString;
        }

        public string method { get; set; } = kHttpVerbGET;

        /// <summary>Seconds before the request is abandoned; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => _operation != null && _operation.isDone;
        public ulong downloadedBytes { get; private set; }
        public ulong uploadedBytes { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name");
            _requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => _requestHeaders.TryGetValue(name, out string value) ? value : null;

        public string GetResponseHeader(string name)
            => _responseHeaders != null && _responseHeaders.TryGetValue(name, out string value) ? value : null;

        /// <summary>The response headers, or null before a response came.</summary>
        public Dictionary<string, string> GetResponseHeaders() => _responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request cannot be sent twice");
            _operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _cancellation = new CancellationTokenSource();
            if (timeout > 0) _cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            SynchronizationContext context = UnityEngine.StandIn.Engine.MainThreadContext ?? SynchronizationContext.Current;
            CancellationToken token = _cancellation.Token;
            Task.Run(() => SendAsync(token)).ContinueWith(_ =>
            {
                if (context != null) context.Post(__ => _operation.Complete(), null);
                else _operation.Complete();
            }, TaskScheduler.Default);
            return _operation;
        }

        public void Abort()
        {
            if (_operation == null || isDone) return;
            _aborted = true;
            _cancellation?.Cancel();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_operation != null && !isDone) Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        private async Task SendAsync(CancellationToken token)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
                // A registered bundle is answered at once with code 200, leaving downloadedBytes
                // at zero and no response headers, where Unity would download the bundle's bytes.
                if (downloadHandler is DownloadHandlerAssetBundle && AssetBundle.IsRegistered(url))
                {
                    responseCode = 200;
                    result = Result.Success;
                    return;
                }
                if (IsLocalFile(out string path)) { ReadFile(path); return; }

                using var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), UnityEngine.StandIn.WebAddressMap.Apply(url));
                if (uploadHandler?.data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                    // uploadedBytes takes the whole body length before anything is sent, and
                    // downloadedBytes is set only once the whole body arrives, so neither grows
                    // during a transfer as Unity's do; uploadedBytes keeps the full length even
                    // when sending fails.
                    uploadedBytes = (ulong)uploadHandler.data.Length;
                    string contentType = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                }
                foreach (var header in _requestHeaders)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using HttpResponseMessage response = await s_Client.SendAsync(message, token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                _responseHeaders = response.Headers.Concat(response.Content.Headers)
                    .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)), StringComparer.OrdinalIgnoreCase);
                Receive(body);
                if (responseCode >= 400)
                    Fail(Result.ProtocolError, $"HTTP/{response.Version.Major}.{response.Version.Minor} {responseCode} {response.ReasonPhrase}");
                else
                    result = Result.Success;
            }
            catch (OperationCanceledException)
            {
                Fail(Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e) when (e.InnerException is SocketException socket && socket.SocketErrorCode == SocketError.HostNotFound)
            {
                Fail(Result.ConnectionError, "Cannot resolve destination host");
            }
            catch (HttpRequestException)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            }
            catch (Exception e)
            {
                // No failure ever gives Result.DataProcessingError here; any other exception, such
                // as one thrown by the download handler, becomes a ConnectionError with the
                // exception's message, where Unity reports download handler failures as
                // DataProcessingError.
                Fail(Result.ConnectionError, e.Message);
            }
        }

        private bool IsLocalFile(out string path)
        {
            path = null;
            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                path = Uri.UnescapeDataString(new Uri(url).LocalPath);
                return true;
            }
            if (Path.IsPathRooted(url) && !url.Contains("://"))
            {
                path = url;
                return true;
            }
            return false;
        }

        private void ReadFile(string path)
        {
            if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            Receive(File.ReadAllBytes(path));
            result = Result.Success;
        }

        private void Receive(byte[] body)
        {
            downloadedBytes = (ulong)body.Length;
            if (downloadHandler != null)
            {
                downloadHandler.ReceiveContent(body);
                downloadHandler.isDone = true;
            }
        }

        private void Fail(Result failure, string message)
        {
            result = failure;
            error = message;
        }

        // ---- Factories ----

        public static UnityWebRequest Get(string uri)
            => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        /// <summary>A POST whose body is the sections as multipart/form-data.</summary>
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            string boundary = "----StandInBoundary" + Guid.NewGuid().ToString("N");
            using var content = new MultipartFormDataContent(boundary);
            foreach (IMultipartFormSection section in multipartFormSections ?? new List<IMultipartFormSection>())
            {
                var part = new ByteArrayContent(section.sectionData ?? Array.Empty<byte>());
                if (!string.IsNullOrEmpty(section.contentType))
                    part.Headers.TryAddWithoutValidation("Content-Type", section.contentType);
                if (section.fileName != null) content.Add(part, section.sectionName, section.fileName);
                else content.Add(part, section.sectionName);
            }
            byte[] body = content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            var upload = new UploadHandlerRaw(body) { contentType = "multipart/form-data; boundary=" + boundary };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        /// <summary>Escapes a string for a URL query, with '+' for spaces.</summary>
        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

    }
}
