/*
 * Catalog that checks for and finds tracks by unique id.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    public interface ITracksCatalog : IBaseCatalog
    {
        bool ContainsTrack(UniqueId trackUID);
        ITrack FindTrack(UniqueId trackUID);
    }
}
