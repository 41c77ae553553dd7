/*
 * Wraps one HTTP request. Callers set the url, headers, body, timeout and retry settings. A verb
 * method then records the verb and sends through the subclass's SendInternal, repeating while the
 * send failed, retries remain and a retry behaviour says the failure is retriable. The response
 * properties call the subclass's abstract getters on each read, so they report on the last send.
 * Multipart sends always use POST and go out only once.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Drasario.Libraries.Network
{
    /// <summary>
    /// An HTTP request to one url: the verb methods send it (again while the retry behaviour allows,
    /// up to RetryCount more times) and the response getters read the last answer through the
    /// transport the subclass implements.
    /// </summary>
    public abstract class AbstractHttpRequest : IHttpRequest
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private IRequestRetryBehaviour _retryBehaviour;

        protected AbstractHttpRequest(string url)
        {
            Url = url;
        }

        public string Url { get; set; }

        /// <summary>The verb of the last send.</summary>
        public string HttpMethod { get; private set; } = HttpVerb.GET;

        /// <summary>
        /// This returns the live dictionary, so edits made here and through SetHeader change the
        /// same map.
        /// </summary>
        public Dictionary<string, string> Headers => _headers;

        public byte[] RequestData { get; set; }

        public float TimeoutSeconds { get; set; }

        /// <summary>How many more times a failed send may be repeated.</summary>
        public int RetryCount { get; set; }

        /// <summary>Name of the class that sends it, for the logs.</summary>
        public string CallingClassName { get; set; }

        /// <summary>
        /// This value is not cached. Send's retry loop reads it after each attempt.
        /// </summary>
        public bool IsSuccess => GetResponseSuccessState();

        public bool IsConnectionError => GetConnectionErrorState();

        public int ResponseCode => GetResponseHttpCode();

        public string ResponseDataAsString => GetResponseBodyAsString();

        public byte[] ResponseData => GetResponseRawBody();

        public void SetHeader(string name, string value)
        {
            // The indexer replaces any earlier value for the same name, where Add would throw.
            // Names use the dictionary's default case-sensitive comparison.
            _headers[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            var headers = GetResponseHeaders();
            // If the subclass returns no header map, or the name is absent, the result is null.
            if (headers != null && headers.TryGetValue(name, out var value))
            {
                return value;
            }
            return null;
        }

        public void SetRetriableBehaviour(IRequestRetryBehaviour retryBehaviour)
        {
            _retryBehaviour = retryBehaviour;
        }

        public Task Post() => Send(HttpVerb.POST);
        public Task Get() => Send(HttpVerb.GET);
        public Task Put() => Send(HttpVerb.PUT);
        public Task Delete() => Send(HttpVerb.DELETE);
        public Task Head() => Send(HttpVerb.HEAD);

        public async Task Send(string httpVerb)
        {
            HttpMethod = httpVerb;
            // For example, with RetryCount 2 and a retriable behaviour, a request that keeps
            // failing is sent at attempts 0, 1 and 2, three sends in all. With no behaviour set,
            // or RetryCount 0 or less, it is sent once.
            int attempt = 0;
            while (true)
            {
                await SendInternal();
                if (IsSuccess || attempt >= RetryCount || _retryBehaviour == null || !_retryBehaviour.IsRetriable())
                {
                    return;
                }
                attempt++;
            }
        }

        public async Task SendMultipart(List<HttpPart> parts)
        {
            HttpMethod = HttpVerb.POST;
            await SendInternalMultipart(parts);
        }

        public abstract void Cancel();
        public abstract bool IsTimeout();

        protected abstract Task SendInternal();
        protected abstract Task SendInternalMultipart(List<HttpPart> parts);
        protected abstract string GetResponseBodyAsString();
        protected abstract Dictionary<string, string> GetResponseHeaders();
        protected abstract int GetResponseHttpCode();
        protected abstract byte[] GetResponseRawBody();
        protected abstract bool GetResponseSuccessState();
        protected abstract bool GetConnectionErrorState();
        protected abstract void CleanInternal();
    }
}
