/*
 * Runs requests from the abstract request base on UnityWebRequest. Each send builds a new client
 * in one shared field, applies the URL and headers through GlobalRequestSetup, and awaits it. The
 * response getters, the timeout check and the retry behaviour all read that field afterwards.
 * Cancel aborts and then disposes the current client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.Libraries.Network
{
    public class UnityHttpRequest : AbstractHttpRequest
    {
        /// <summary>
        /// The client's error string must equal this text exactly; any other wording does not count
        /// as a timeout.
        /// </summary>
        private const string UWR_TIMEOUT_ERROR = "Request timeout";
        private UnityWebRequest _unityHttpClient;

        public UnityWebRequest UnityWebRequest => _unityHttpClient;

        /// <summary>
        /// The retry behaviour keeps this instance and reads its current client when asked, so it
        /// follows later sends.
        /// </summary>
        public UnityHttpRequest(string url) : base(url)
        {
            SetRetriableBehaviour(new UnityWebRequestDefaultRetryBehaviour(this));
        }

        public override void Cancel()
        {
            if (_unityHttpClient != null)
            {
                _unityHttpClient.Abort();
                CleanInternal();
            }
        }

        public override bool IsTimeout()
        {
            return _unityHttpClient != null && UWR_TIMEOUT_ERROR.Equals(_unityHttpClient.error);
        }

        protected override async Task SendInternal()
        {
            _unityHttpClient = new UnityWebRequest();
            _unityHttpClient.method = HttpMethod;
            // The cast truncates any fractional part, so a value of 2.9 gives a 2-second timeout.
            _unityHttpClient.timeout = (int)TimeoutSeconds;
            if(RequestData != null)
            {
                _unityHttpClient.uploadHandler = new UploadHandlerRaw(RequestData);
            }
            // A buffer download handler is always attached so that the body getters have text and
            // bytes to read.
            _unityHttpClient.downloadHandler = new DownloadHandlerBuffer();
            // Must run after the client is created, because it writes the URL and headers onto the
            // field.
            GlobalRequestSetup();
            // Awaited through the GetAwaiter extension, which resumes only once the operation
            // reports done.
            await _unityHttpClient.SendWebRequest();
        }

        protected override async Task SendInternalMultipart(List<HttpPart> parts)
        {
            List<IMultipartFormSection> multipartFormSections = new List<IMultipartFormSection>();
            foreach (HttpPart part in parts)
            {
                // A null or empty file name makes a plain form field; otherwise the part is sent
                // as a file section.
                if (string.IsNullOrEmpty(part.FileName))
                {
                    multipartFormSections.Add(new MultipartFormDataSection(part.PartName, part.Data, part.ContentType));
                }
                else
                {
                    multipartFormSections.Add(new MultipartFormFileSection(part.PartName, part.Data, part.FileName, part.ContentType));
                }
            }
            // Post builds the multipart body, and GlobalRequestSetup then writes the URL and adds
            // the headers.
            _unityHttpClient = UnityWebRequest.Post(Url, multipartFormSections);
            GlobalRequestSetup();
            await _unityHttpClient.SendWebRequest();
        }

        protected override string GetResponseBodyAsString()
        {
            if (_unityHttpClient != null && _unityHttpClient.downloadHandler != null)
            {
                return _unityHttpClient.downloadHandler.text;
            }
            return "";
        }

        protected override Dictionary<string, string> GetResponseHeaders()
        {
            if (_unityHttpClient != null && _unityHttpClient.GetResponseHeaders() != null)
            {
                // Copied into a new dictionary; the result is null when there is no client or no
                // headers.
                return new Dictionary<string, string>(_unityHttpClient.GetResponseHeaders());
            }
            return null;
        }

        protected override int GetResponseHttpCode()
        {
            // Unity's long response code is narrowed to int, and 0 is returned when no request has
            // been made.
            return _unityHttpClient != null ? (int) _unityHttpClient.responseCode : 0;
        }

        protected override byte[] GetResponseRawBody()
        {
            if (_unityHttpClient != null && _unityHttpClient.downloadHandler != null)
            {
                return _unityHttpClient.downloadHandler.data;
            }
            return null;
        }

        protected override bool GetResponseSuccessState()
        {
            // Counts as success only with a positive code and neither a connection nor a protocol
            // error; for example, a 404 sets ProtocolError and yields false.
            return _unityHttpClient != null &&
                _unityHttpClient.result != UnityWebRequest.Result.ConnectionError &&
                _unityHttpClient.result != UnityWebRequest.Result.ProtocolError &&
                _unityHttpClient.responseCode > 0;
        }

        protected override bool GetConnectionErrorState()
        {
            // A request that was never sent counts as a connection error.
            return _unityHttpClient == null || _unityHttpClient.result == UnityWebRequest.Result.ConnectionError;
        }

        protected override void CleanInternal()
        {
            if (_unityHttpClient != null)
            {
                _unityHttpClient.Dispose();
            }
        }

        private void GlobalRequestSetup()
        {
            _unityHttpClient.url = Url;
            if (Headers != null)
            {
                foreach (KeyValuePair<string, string> pair in Headers)
                {
                    _unityHttpClient.SetRequestHeader(pair.Key, pair.Value);
                }
            }
        }
    }
}
