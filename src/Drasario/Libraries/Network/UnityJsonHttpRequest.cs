namespace Drasario.Libraries.Network
{
    /// <summary>
    /// A UnityHttpRequest that sends and accepts JSON bodies.
    /// </summary>
    public class UnityJsonHttpRequest : UnityHttpRequest
    {
        private const string JSON_CONTENT_TYPE = "application/json";

        public UnityJsonHttpRequest(string url) : base(url)
        {
            SetHeader("Content-Type", JSON_CONTENT_TYPE);
            SetHeader("Accept", JSON_CONTENT_TYPE);
        }
    }
}
