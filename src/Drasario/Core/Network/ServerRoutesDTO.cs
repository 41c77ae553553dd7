/*
 * Shapes the route API reply: routes keyed by host, each with its supported client version strings
 * and a state string.
 */
using System.Collections.Generic;

namespace Drasario.Core.Network
{
    public class RouteDTO
    {
        public List<string> versions;
        public string state;
    }

    public class ServerRoutesDTO
    {
        public Dictionary<string, RouteDTO> routes;
    }
}
