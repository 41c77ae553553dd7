/*
 * Implements the save interface with no storage: nothing is written, deleted or found. Saves and
 * synchronous loads report NotMounted, and async loads return the shared EMPTY or NULL result.
 * Mounting still reports success, saving is never authorized, HandleAsync is false, and the root
 * directory is null.
 */
using System.Threading.Tasks;
using System.Threading;

using Drasario.Common;


namespace Drasario.Core.Savegame.Internal
{
    /// <summary>
    /// Noop save game writer
    /// </summary>
    public sealed class SavegameWriter_none : ISavegameWriter
    {
        public bool HandleAsync { get { return false; } }

        public string GameSaveRootDirectory { get { return null; } }


        public bool GetAuthorizeSave() { return false; }

        /// <summary>
        /// Ignored; GetAuthorizeSave always returns false.
        /// </summary>
        public void SetAuthorizeSave(bool value) {}


        public void Delete(string filename) {}

        public Task DeleteAsync(string filename)
        {
            Delete(filename);

            return Task.CompletedTask;
        }

        public void DeleteDirectory(string directoryName) {}

        public Task DeleteDirectoryAsync(string directoryName)
        {
            DeleteDirectory(directoryName);

            return Task.CompletedTask;
        }

        public string[] GetFileNamesFromDirectory(string directoryPath)
        {
            // Null matches what the default writer returns for a missing directory.
            return null;
        }

        public Task<string[]> GetFileNamesFromDirectoryAsync(string directoryPath)
        {
            return Task.FromResult(GetFileNamesFromDirectory(directoryPath));
        }


        public async Task<bool> MountAsync()
        {
            // Succeeds even though nothing is mounted; Save and Load then report NotMounted.
            return await Task.FromResult(true);
        }

        public void Unmount() {}


        public bool HasSave(string filename)
        {
            // Always false, so callers that check for a save before loading find none.
            return false;
        }

        public Task<bool> HasSaveAsync(string filename)
        {
            return Task.FromResult(false);
        }

        public bool HasDirectory(string directoryName)
        {
            return false;
        }

        public Task<bool> HasDirectoryAsync(string directoryName)
        {
            return Task.FromResult(false);
        }


        public SaveResult Save(string data, string filename)
        {
            return SaveResult.NotMounted;
        }

        public Task<SaveResult> SaveAsync(string data, string filename)
        {
            return Task.FromResult(SaveResult.NotMounted);
        }

        public SaveResult Save(byte[] data, string filename)
        {
            return SaveResult.NotMounted;
        }

        public Task<SaveResult> SaveAsync(byte[] data, string filename)
        {
            return Task.FromResult(SaveResult.NotMounted);
        }

        public LoadResult Load(ref string data, string filename)
        {
            return LoadResult.NotMounted;
        }

        public Task<StringAsyncLoadResult> LoadStringAsync(string filename)
        {
            // Returns the shared EMPTY result, not a NotMounted status like the synchronous Load.
            return Task.FromResult(StringAsyncLoadResult.EMPTY);
        }

        public LoadResult Load(ref byte[] data, string filename)
        {
            return LoadResult.NotMounted;
        }

        public Task<ByteArrayAsyncLoadResult> LoadByteAsync(string filename, CancellationToken token)
        {
            // Likewise returns the shared NULL result and ignores the token.
            return Task.FromResult(ByteArrayAsyncLoadResult.NULL);
        }

        /// <summary>
        /// Compiled out unless SAVEGAME_DBG_LOG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("SAVEGAME_DBG_LOG")]
        private void DebugLog(string msg)
        {
            IDrasarioLogger.Log<CoreTags.Savegame>("Savegame DEBUG", msg);
        }
        
    }

}
