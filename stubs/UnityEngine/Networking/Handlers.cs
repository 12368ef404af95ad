// Stand-ins for UnityEngine.Networking's upload and download handlers: the body a UnityWebRequest sends,
// and what it does with the response's bytes (kept as a buffer, or decoded into a texture).
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }

        public virtual void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public partial class DownloadHandler : IDisposable
    {
        private byte[] received;

        public bool isDone { get; private set; }
        public string error { get; private set; }
        public byte[] data => received;
        public string text => received == null ? string.Empty : Encoding.UTF8.GetString(received);

        /// <summary>Takes the response body on the loop thread; returns the processing error, if any.</summary>
        internal string Receive(byte[] body, bool process)
        {
            received = body ?? Array.Empty<byte>();
            if (process) error = ProcessReceived(received);
            isDone = true;
            return error;
        }

        protected virtual string ProcessReceived(byte[] body) => null;

        public virtual void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
