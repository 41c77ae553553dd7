using System.Threading.Tasks;

namespace Drasario.Game.Save
{
    /// <summary>
    /// A save strategy is a way to access file and folders to store save data.
    /// SaveModule can ask for one, and just consider their own file path.
    /// The strategy expose a method to format the path with the folder path.
    /// </summary>
    public interface ISaveStrategy
    {
        Task<bool> TryInit();
        Task<bool> TryStart();
        
        /// <summary>
        /// Modules give only their own file path; the strategy prefixes the folder path.
        /// </summary>
        string         FormatLocalPath(string rawFilePath);
        /// <summary>
        /// Lets a module reach another one through the strategy, since modules hold no references
        /// to each other.
        /// </summary>
        TModule GetModule<TModule>() where TModule : ISaveModule;
    }
}
