// Stand-in for the Unity engine (UnityEngine.Networking.UnityWebRequestAssetBundle, DownloadHandlerAssetBundle): not
// the engine; a bundle request gives the bundle registered under its URL (see AssetBundle.Register), or none.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        private readonly string _url;
        private AssetBundle _bundle;
        private bool _opened;

        /// <summary>
        /// The crc is dropped, so a bundle is never checked against it, unlike Unity.
        /// </summary>
        public DownloadHandlerAssetBundle(string url, uint crc) { _url = url; }

        public AssetBundle assetBundle
        {
            get
            {
                if (!_opened) { _opened = true; _bundle = AssetBundle.Open(_url); }
                return _bundle;
            }
        }

        public static AssetBundle GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerAssetBundle)?.assetBundle;
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => GetAssetBundle(uri, 0u);

        public static UnityWebRequest GetAssetBundle(string uri, uint crc)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);

        public static UnityWebRequest GetAssetBundle(string uri, uint version, uint crc)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
    }
}
