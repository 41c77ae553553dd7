/*
 * Supplies the concrete request factory, the error handler, server name extraction and the route
 * API lookup for the network manager. When the route API is enabled, server initialization fetches
 * the route list and parses it with the JSON library. It then picks a route whose version list
 * contains the running client's short version string. It either stores that route's key as the
 * routed host or raises a connection or functional error through the base class, which notifies
 * subscribers and may sign out or start network recovery.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Libraries.Network;
using UnityEngine;

namespace Drasario.Core.Network
{
    [ExecuteInEditMode]
    public abstract class BaseNetworkManager : INetworkManager
    {
        public const string NFI_INFO_FILE_NAME = "uploaded.json";
        
        public override IJsonUtil JsonLib => _jsonLib;

        private IJsonUtil _jsonLib = new JsonNetUtil();

        public override AbstractHttpRequest NewHttpRequestInstance(RequestConfiguration configuration, string url)
        {
            // Only Json selects the JSON request type; Upload, None and any other value all get
            // the plain request.
            switch (configuration)
            {
                case RequestConfiguration.Json:
                    return new UnityJsonHttpRequest(url);
                case RequestConfiguration.Upload:
                case RequestConfiguration.None:
                default:
                    return new UnityHttpRequest(url);
            }
        }

        public override void CreateErrorHandler()
        {
            HttpErrorHandler = new TestHttpErrorHandler();
        }
        
        public override string GetCurrentServerName()
        {
            // Only the server name part of the parsed ServerUrl is returned; the type and game
            // name outputs are discarded.
            NetworkUtils.ExtractUrlInformation(ServerUrl, out var serverName, out var serverType, out var gameName);
            return serverName;
        }

        protected override async Task ProjectServerInitialization(CancellationToken token = default)
        {
            // Without the route API there is nothing to fetch, so initialization finishes at once
            // and RoutedHost keeps its current value.
            if (!UseRouteApi)
            {
                return;
            }

            await LoadRouteUrl();
        }

        public override async Task LoadRouteUrl(CancellationToken token = default)
        {
            var routeRequest = new UnityJsonHttpRequest(ServerRouteApiUrl);
            await routeRequest.Get();

            // A connection failure marks the network unavailable and, with automatic recovery on,
            // starts the retry loop, which comes back here through ServerInitialization.
            if (routeRequest.IsConnectionError)
            {
                IDrasarioLogger.LogError<CoreTags.Network>("Error while contacting Route API");
                RaiseConnectionError();
                return;
            }


            ServerRoutesDTO response;
            try
            {
                response = JsonLib.ToObject<ServerRoutesDTO>(routeRequest.ResponseDataAsString);
            }
            catch
            {
                IDrasarioLogger.LogError<CoreTags.Network>("Error Route API response wrong format");
                RaiseFunctionalError((int) FunctionalErrorCode.UnknownServerState);
                return;
            }

            // An empty route table is handled like a bad reply, so FindRoute only runs on at least
            // one entry.
            if (response == null || response.routes == null || response.routes.Count == 0)
            {
                IDrasarioLogger.LogError<CoreTags.Network>("Error Route API response empty");
                RaiseFunctionalError((int) FunctionalErrorCode.UnknownServerState);
                return;
            }

            var matchingRoute = FindRoute(response);
            if (matchingRoute == null)
            {
                IDrasarioLogger.LogError<CoreTags.Network>("No route for client version");
                RaiseFunctionalError((int) FunctionalErrorCode.UnknownServerState);
                return;
            }

            // Parsing ignores case, so "maintenance" and "MAINTENANCE" both match; RUNNING reaches
            // the default branch, which sets the routed host.
            if (Enum.TryParse(matchingRoute.Value.Value.state, true, out ServerRootState.ServerState state))
            {
                switch (state)
                {
                    case ServerRootState.ServerState.MAINTENANCE:
                    {
                        IDrasarioLogger.LogError<CoreTags.Network>("Server in maintenance");
                        RaiseFunctionalError((int) FunctionalErrorCode.ServerInMaintenance);
                        return;
                    }
                    case ServerRootState.ServerState.OFFLINE:
                    {
                        IDrasarioLogger.LogError<CoreTags.Network>("Server offline");
                        RaiseFunctionalError((int) FunctionalErrorCode.ServerOffline);
                        return;
                    }
                    default:
                    {
                        // The dictionary key of the matching route is the host that the URL
                        // getters build on.
                        RoutedHost = matchingRoute.Value.Key;
                        break;
                    }
                }
            }
            else
            {
                IDrasarioLogger.LogError<CoreTags.Network>("Unknown server state : " + matchingRoute.Value.Value.state);
                RaiseFunctionalError((int) FunctionalErrorCode.UnknownServerState);
            }
        }
        
        private KeyValuePair<string, RouteDTO>? FindRoute(ServerRoutesDTO response)
        {
            // The first route in dictionary enumeration order whose list contains the version
            // wins; if a version is listed under two routes, whichever is enumerated first is
            // used.
            var clientVersion = VersionInfo.ApplicationVersion();
            foreach (var route in response.routes)
            {
                if (route.Value.versions.Contains(clientVersion.ToShortString()))
                {
                    return route;
                }
            }

            // Null rather than a default pair signals that nothing matched, which is why the
            // return type is nullable.
            return null;
        }
    }
}
