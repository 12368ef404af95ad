// Stand-in for UnityEngine.Networking's DownloadHandlerTexture and UnityWebRequestTexture: the response
// bytes decoded (PNG or JPEG) into a Texture2D on the loop thread.
namespace UnityEngine.Networking
{
    public partial class DownloadHandlerTexture : DownloadHandler
    {
        private readonly bool readable;

        public Texture2D texture { get; private set; }

        public DownloadHandlerTexture() : this(true) { }

        public DownloadHandlerTexture(bool readable) { this.readable = readable; }

        protected override string ProcessReceived(byte[] body)
        {
            var decoded = new Texture2D(2, 2);
            if (body.Length == 0 || !decoded.LoadImage(body, !readable))
            {
                Object.Destroy(decoded);
                return "Failed to decode texture";
            }
            texture = decoded;
            return null;
        }

        /// <summary>
        /// Gives null here for an unfinished request, a protocol error or another handler type,
        /// where Unity's GetContent throws.
        /// </summary>
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public static partial class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);

        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }
}
