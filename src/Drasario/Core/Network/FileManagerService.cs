/*
 * Declares a network service with no members of its own, so it has only what its generic base
 * supplies.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Network
{
    public class FileManagerService : AbstractNetworkService<FileManagerService>
    {
    }
}
