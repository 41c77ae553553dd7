/*
 * Declares a save storage backend with a blocking and a Task-based form of each file operation:
 * existence checks, saving and loading strings or bytes, deletion and directory listing.
 * Synchronous loads fill a ref argument and return a LoadResult, while async loads return a result
 * object; only LoadByteAsync takes a CancellationToken. MountAsync, Unmount, HandleAsync and the
 * save authorization flag sit alongside, and the interface itself enforces no call order.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Drasario.Core.Savegame
{
    public interface ISavegameWriter
    {
        bool HandleAsync { get; }
        string GameSaveRootDirectory { get; }

        bool HasSave(string filename);
        Task<bool> HasSaveAsync(string filename);
        bool HasDirectory(string directoryName);
        Task<bool> HasDirectoryAsync(string directoryName);

        SaveResult Save(string data, string filename);
        Task<SaveResult> SaveAsync(string data, string filename);
        SaveResult Save(byte[] data, string filename);
        Task<SaveResult> SaveAsync(byte[] data, string filename);
        LoadResult Load(ref string data, string filename);
        Task<StringAsyncLoadResult> LoadStringAsync(string filename);
        LoadResult Load(ref byte[] data, string filename);
        Task<ByteArrayAsyncLoadResult> LoadByteAsync(string filename, CancellationToken token);

        void Delete(string filename);
        Task DeleteAsync(string filename);
        void DeleteDirectory(string directoryName);
        Task DeleteDirectoryAsync(string directoryName);
        string[] GetFileNamesFromDirectory(string directoryPath);
        Task<string[]> GetFileNamesFromDirectoryAsync(string directoryPath);

        Task<bool> MountAsync();
        void Unmount();
        bool GetAuthorizeSave();
        void SetAuthorizeSave(bool value);
    }
}
