// Stand-in for the Unity engine (UnityEngine.Networking.DownloadHandler, DownloadHandlerBuffer, UploadHandler,
// UploadHandlerRaw): not the engine; the body a request sends and the body it received, held in memory.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        private byte[] _data;

        public bool isDone { get; internal set; }
        public string error { get; internal set; }

        /// <summary>The received bytes, or null before anything was received.</summary>
        public byte[] data => GetData();

        /// <summary>The received bytes as UTF-8 text, or null before anything was received.</summary>
        public string text => GetText();

        protected virtual byte[] GetData() => _data;

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        internal virtual void ReceiveContent(byte[] content)
        {
            _data = content;
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }

    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public float progress { get; internal set; }

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
