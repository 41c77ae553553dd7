/*
 * Asynchronously requests one integer ID, or a byte-counted batch of IDs.
 */
using System.Threading.Tasks;

namespace Drasario.Common
{
    public interface IEngine3RequestUniqueIdProxy : IProjectProxy
    {
        new Task<int> Send();

        Task<int[]> SendMultiple(byte wantedIdsCount);
    }
}
