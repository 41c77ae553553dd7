/*
 * Works out the server URL and the NFI download URL for the environment picked in the inspector.
 * On Awake it creates the environment description with its parameterless constructor and keeps the
 * two environment-to-URL tables that the description defines. The URL getters then either look up
 * those tables or, when the route API is on, build URLs from the host that the route lookup stored
 * in RoutedHost. Awake has to run before any getter is read, because both tables are null until
 * then.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.Network
{
    [ExecuteInEditMode]
    public abstract class BaseNetworkManager<ServerEnvironmentType, ServerEnvironmentDescriptionType> : BaseNetworkManager where ServerEnvironmentType : Enum where ServerEnvironmentDescriptionType : IServerEnvironmentDescription<ServerEnvironmentType>, new ()
    {
        private const string URL_PROTOCOL_PART = "https://";
        private const string URL_NFI_SUBDOMAIN = "nfi.";
        private const string NFI_INFO_PATH     = "/uploaded.json";

        public ServerEnvironmentType ServerEnvironment => _serverEnvironment;
        
        [SerializeField]
        private ServerEnvironmentType _serverEnvironment;
        
        private ServerEnvironmentDescriptionType _serverEnvironmentDescription;
        
        private Dictionary<ServerEnvironmentType, string> _nfiDownloadUrls;
        private Dictionary<ServerEnvironmentType, string> _serverUrls;

        public override string NFIDownloadUrl
        {
            get
            {
                // A ticked route API with no routed host is a setup error, so the getter throws
                // instead of building a URL with an empty host.
                if (UseRouteApi && String.IsNullOrEmpty(RoutedHost))
                {
                    throw new ApplicationNetworkException("Routed Host is empty but Use Route API is ticked");
                }

                return UseRouteApi && !String.IsNullOrEmpty(RoutedHost)
                    ? URL_PROTOCOL_PART + URL_NFI_SUBDOMAIN + RoutedHost
                    : _nfiDownloadUrls[_serverEnvironment];
            }
        }

        public override string ServerUrl
        {
            get
            {
                // The routed form joins the protocol, the routed host and the description's app
                // context, with no separator added between them.
                return UseRouteApi
                    ? $"{URL_PROTOCOL_PART}{RoutedHost}{_serverEnvironmentDescription.AppContext}"
                    : _serverUrls[_serverEnvironment];
            }
        }

        /// <summary>
        /// Builds on whichever download URL is active, so it throws in the same cases as
        /// NFIDownloadUrl.
        /// </summary>
        public override string NFIUploadInfoUrl => NFIDownloadUrl + NFI_INFO_PATH;
        
        protected override void Awake()
        {
            base.Awake();
            _serverEnvironmentDescription = new ServerEnvironmentDescriptionType();
            _nfiDownloadUrls = _serverEnvironmentDescription.DefineNfiDownloadUrls();
            _serverUrls = _serverEnvironmentDescription.DefineServerUrls();
        }
    }
}
