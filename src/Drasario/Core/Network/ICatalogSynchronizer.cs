/*
 * Declares an async Synchronize that takes a catalog DTO and yields a bool.
 */
using System.Threading.Tasks;

namespace Drasario.Core.Network
{
    public interface ICatalogSynchronizer
    {
        Task<bool> Synchronize(RuntimeTypedCatalogDTO catalogDto);
    }
}
