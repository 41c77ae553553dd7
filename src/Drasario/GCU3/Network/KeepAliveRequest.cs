using Drasario.Core.Network;

namespace Drasario.GCU3.Network
{
    // Standardized http request template for Runtime builds

    public class KeepAliveRequest : RunTimeJsonRequest<EmptyJson, EmptyJson, JsonErrorDTO>
    {
        /// <summary>
        /// Sent with empty JSON in and out.
        /// </summary>
        public override string Endpoint => GCU3UrlPaths.KEEP_ALIVE;

        public KeepAliveRequest() : base(null) { }
    }
}
