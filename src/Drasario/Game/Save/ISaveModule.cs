using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.Game.Save
{
    /// <summary>
    /// This Save module which is responsible one type of save.
    /// A Save Module is capable of reading and writing its own save data, based on a save strategy.
    /// Save modules do not know each other. These Modules know about
    /// the SaveStrategy that is a way to access files and folders to find their data.
    /// </summary>
    public interface ISaveModule : IDeletable
    {
        ISaveStrategy Strategy { get; }

        /// <summary>
        /// Each step returns false instead of throwing, so callers can stop the save flow at the
        /// first failure.
        /// </summary>
        Task<bool> TryInit();
        Task<bool> TryNew();
        Task<bool> TryLoad();
        /// <summary>
        /// Unload is synchronous and has no result, so it should not depend on a file operation
        /// succeeding.
        /// </summary>
        void       Unload();
        Task<bool> TrySave();
    }
}
