/*
 * Holds relative endpoint paths for HTTP calls; the private constructor blocks instances.
 */
namespace Drasario.GCU3.Network
{
    public class GCU3UrlPaths
    {
        // Http calls
        public const string KEEP_ALIVE = "/keep-alive";

        private GCU3UrlPaths() { }
    }
}
