/*
 * Maps each server environment to its server and NFI download base URLs, and builds analytics,
 * deep-link and resource URLs from the current host. The current host comes from the network
 * manager singleton: it is the routed host when route API use is on, and otherwise a fixed host
 * per environment, with LOCAL and DEV sharing one. Each static URL property reads that host on
 * every access, so it follows environment changes.
 */
using Drasario.Core.Network;
using System;
using System.Collections.Generic;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// This class defines the different environments used by the NetworkManager
    /// and provides the legal corresponding URLs
    /// </summary>
    public class GCU3ServerEnvironments : IServerEnvironmentDescription<GCU3ServerEnvironment>
    {
        /// <summary>
        /// Appended to every entry in SERVER_URLS and returned by AppContext.
        /// </summary>
        private const string URL_APP_CONTEXT = "/GCU3";

        /// <summary>
        /// Subdomain prefixes put directly in front of the current host.
        /// </summary>
        private const string URL_DEEPLINK_SUBDOMAIN = "links.";
        private const string URL_ANALYTICS_SUBDOMAIN = "analytics.";
        private const string URL_RESOURCES_SUBDOMAIN = "resources.";

        /// <summary>
        /// Public, unlike the other paths, so code outside this class can reuse the thumbnail path.
        /// </summary>
        public const string URL_CARTA_STRADALE_THUMBNAIL_PATH = "/cs-thumbnails";
        private const string URL_ANALYTICS_PATH = "/records";

        /// <summary>
        /// The DEV and LOCAL dictionary entries build plain http URLs instead of using this prefix.
        /// </summary>
        private const string URL_PROTOCOL_PART = "https://";

        /// <summary>
        /// This dictionary lists all NFI server url for each environment
        /// </summary>
        private static readonly Dictionary<GCU3ServerEnvironment, string> NFI_DOWNLOAD_URLS = new Dictionary<GCU3ServerEnvironment, string>
        {
            { GCU3ServerEnvironment.DEMO, URL_PROTOCOL_PART + "nfi.GCU3-demo.racing-apps.example" },
            { GCU3ServerEnvironment.LIVE, URL_PROTOCOL_PART + "nfi.stradale.racing-apps.example" },
            { GCU3ServerEnvironment.STAGING, URL_PROTOCOL_PART + "nfi.GCU3-staging.racing-apps.example" },
            { GCU3ServerEnvironment.DEV, "http://" + "nfi.GCU3-dev.racing-apps.example" },
            { GCU3ServerEnvironment.LOCAL, "http://" + "nfi.GCU3-dev.racing-apps.example" }
        };

        /// <summary>
        /// This dictionary lists all server urls per environment
        /// </summary>
        private static readonly Dictionary<GCU3ServerEnvironment, string> SERVER_URLS = new Dictionary<GCU3ServerEnvironment, string>
        {
            { GCU3ServerEnvironment.DEMO, URL_PROTOCOL_PART + "GCU3-demo.racing-apps.example" + URL_APP_CONTEXT },
            { GCU3ServerEnvironment.LIVE, URL_PROTOCOL_PART + "stradale.racing-apps.example" + URL_APP_CONTEXT },
            { GCU3ServerEnvironment.STAGING, URL_PROTOCOL_PART + "GCU3-staging.racing-apps.example" +  URL_APP_CONTEXT},
            { GCU3ServerEnvironment.DEV, URL_PROTOCOL_PART + "GCU3-dev.racing-apps.example" +  URL_APP_CONTEXT},
            { GCU3ServerEnvironment.LOCAL, "http://local.racing-apps.example" + URL_APP_CONTEXT }
        };

        public string AppContext => URL_APP_CONTEXT;

        /// <summary>
        /// The current environment of the NetworkManager
        /// </summary>
        private static GCU3ServerEnvironment Environment => ((GCU3NetworkManager) BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance).ServerEnvironment;

        /// <summary>
        /// Unlike the other URL properties, this one has no protocol part: it is just the links
        /// subdomain followed by the host.
        /// </summary>
        public static string DeepLinkUrl => URL_DEEPLINK_SUBDOMAIN + CurrentHost; 

        /// <summary>
        /// Built from the protocol, the analytics subdomain, the host and then the records path.
        /// </summary>
        public static string AnalyticsUrl => URL_PROTOCOL_PART + URL_ANALYTICS_SUBDOMAIN + CurrentHost + URL_ANALYTICS_PATH;

        /// <summary>
        /// Both resource URLs use the resources subdomain of the host; the image URL adds the
        /// thumbnail path.
        /// </summary>
        public static string PlayersAvatarsUrl => URL_PROTOCOL_PART + URL_RESOURCES_SUBDOMAIN + CurrentHost;

        public static string CartaStradaleImagesUrl => URL_PROTOCOL_PART + URL_RESOURCES_SUBDOMAIN + CurrentHost + URL_CARTA_STRADALE_THUMBNAIL_PATH;

        /// <summary>
        /// Return the current environment legacy host without any additional ressource path
        /// </summary>
        private static string CurrentHost
        {
            get
            {
                // When route API use is on, the routed host replaces the environment switch
                // entirely.
                if (BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance.UseRouteApi)
                {
                    return BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance.RoutedHost;
                }

                // Environment casts the singleton directly to GCU3NetworkManager, so any other
                // manager type throws an InvalidCastException here.
                switch (Environment)
                {
                    // LOCAL falls through to DEV's host here, although SERVER_URLS gives LOCAL a
                    // host of its own.
                    case GCU3ServerEnvironment.LOCAL:
                    case GCU3ServerEnvironment.DEV:
                        return "GCU3-dev.racing-apps.example";
                    case GCU3ServerEnvironment.DEMO:
                        return "GCU3-demo.racing-apps.example";
                    case GCU3ServerEnvironment.STAGING:
                        return "GCU3-staging.racing-apps.example";
                    case GCU3ServerEnvironment.LIVE:
                        return "stradale.racing-apps.example";
                    default:
                        // Any environment value without a case throws instead of producing a URL.
                        throw new Exception($"Unmanaged environement : {Environment}");
                }
            }
        }

        /// <summary>
        /// Return the list of NFI download url per environment
        /// </summary>
        /// <returns>The <see cref="NFI_DOWNLOAD_URLS"/> dictionary</returns>
        public Dictionary<GCU3ServerEnvironment, string> DefineNfiDownloadUrls() => NFI_DOWNLOAD_URLS;

        /// <summary>
        /// Return the list of server url per environment
        /// </summary>
        /// <returns>The <see cref="SERVER_URLS"/> dictionary</returns>
        public Dictionary<GCU3ServerEnvironment, string> DefineServerUrls() => SERVER_URLS;
    }
}
