using System;
using System.Collections.Generic;

namespace Drasario.Core.Network
{
    /// <summary>
    /// Just a convenient piece to define a set of server environments (prod, preprod, staging, local, etc) for a project
    /// </summary>
    public interface IServerEnvironmentDescription<ServerEnvironmentType> where ServerEnvironmentType : Enum
    {
        /// <summary>
        /// Each Define method maps every environment value to its URL, one map for downloads and
        /// one for servers.
        /// </summary>
        string AppContext { get; }
        Dictionary<ServerEnvironmentType, string> DefineNfiDownloadUrls();
        Dictionary<ServerEnvironmentType, string> DefineServerUrls();
    }
}
