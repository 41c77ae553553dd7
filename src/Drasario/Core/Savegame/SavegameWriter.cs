/*
 * Singleton front end for save file operations that forwards to a default writer created on
 * enable. Saves and blocking loads require a successful MountAsync first. The mounted flag is
 * static, so it is shared across instances and is cleared by Unmount or when the singleton is
 * nullified. A list of names currently in use makes a second operation on the same file or
 * directory return NotAvailable, or do nothing for deletes, instead of overlapping the first.
 * Existence checks, listings, the save authorization flag and the root directory pass straight
 * through, without either check.
 */
using Drasario.Common;
using Drasario.Core.Savegame.Internal;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;

namespace Drasario.Core.Savegame
{
    public sealed class SavegameWriter : TrueSingleton<SavegameWriter>, ISavegameWriter
    {
        private ISavegameWriter _internal;

        /// <summary>
        /// Holds the names with an operation in progress, shared by saves, loads and deletes, for
        /// files and directories alike. A name is added only after a Contains check, so it appears
        /// at most once. Lookups are linear.
        /// </summary>
        private List<string> _filesInWriting = new List<string>();
        private static bool _isMounted = false;
        /// <summary>
        /// Constant true; the inner writer's own value is not consulted.
        /// </summary>
        public bool HandleAsync => true;

        /// <summary>
        /// Dereferences the inner writer directly, so reading it after OnNullify throws.
        /// </summary>
        public string GameSaveRootDirectory => _internal.GameSaveRootDirectory;

        public static bool IsMounted => _isMounted;

        public bool HasSave(string filename)
        {
            return _internal.HasSave(filename);
        }

        public Task<bool> HasSaveAsync(string filename)
        {
            return _internal.HasSaveAsync(filename);
        }

        public bool HasDirectory(string directoryName)
        {
            return _internal.HasDirectory(directoryName);
        }

        public Task<bool> HasDirectoryAsync(string directoryName)
        {
            return _internal.HasDirectoryAsync(directoryName);
        }

        public bool GetAuthorizeSave()
        {
            return _internal.GetAuthorizeSave();
        }

        public void SetAuthorizeSave(bool value)
        {
            _internal.SetAuthorizeSave(value);
        }

        public string[] GetFileNamesFromDirectory(string directoryPath)
        {
            return _internal.GetFileNamesFromDirectory(directoryPath);
        }

        public Task<string[]> GetFileNamesFromDirectoryAsync(string directoryPath)
        {
            return _internal.GetFileNamesFromDirectoryAsync(directoryPath);
        }

        public SaveResult Save(string data, string filename)
        {
            // The mount check comes first, so an unmounted target is reported as NotMounted even
            // when the file is busy.
            if (!_isMounted)
            {
                IDrasarioLogger.LogError<CoreTags.Savegame>("Savegame", "Savegame target has not been mounted.");
                return SaveResult.NotMounted;
            }

            // The name is already in the list when another call on it has not finished, for
            // example an awaited SaveAsync. This call then returns at once.
            if (_filesInWriting.Contains(filename))
                return SaveResult.NotAvailable;

            _filesInWriting.Add(filename);
            SaveResult res = _internal.Save(data, filename);
            // If the inner Save throws, the name stays in the list, and later calls on that file
            // keep returning NotAvailable.
            _filesInWriting.Remove(filename);
            return res;
        }

        public async Task<SaveResult> SaveAsync(string data, string filename)
        {
            if (!_isMounted)
            {
                IDrasarioLogger.LogError<CoreTags.Savegame>("Savegame", "Savegame target has not been mounted.");
                return SaveResult.NotMounted;
            }
            
            if (_filesInWriting.Contains(filename))
                return SaveResult.NotAvailable;

            _filesInWriting.Add(filename);
            // The name stays reserved across the await. During that time, a Load or another save
            // on the same file returns NotAvailable.
            SaveResult res = await _internal.SaveAsync(data, filename);
            _filesInWriting.Remove(filename);
            return res;
        }

        public SaveResult Save(byte[] data, string filename)
        {
            if (!_isMounted)
            {
                IDrasarioLogger.LogError<CoreTags.Savegame>("Savegame", "Savegame target has not been mounted.");
                return SaveResult.NotMounted;
            }

            // Same guard as the string overload, written as an inverted if, with the same result.
            if (!_filesInWriting.Contains(filename))
            {
                _filesInWriting.Add(filename);
                SaveResult res = _internal.Save(data, filename);
                _filesInWriting.Remove(filename);
                return res;
            }

            return SaveResult.NotAvailable;
        }

        public async Task<SaveResult> SaveAsync(byte[] data, string filename)
        {
            if (!_isMounted)
            {
                IDrasarioLogger.LogError<CoreTags.Savegame>("Savegame", "Savegame target has not been mounted.");
                return SaveResult.NotMounted;
            }

            if (!_filesInWriting.Contains(filename))
            {
                _filesInWriting.Add(filename);
                SaveResult res = await _internal.SaveAsync(data, filename);
                _filesInWriting.Remove(filename);
                return res;
            }

            return SaveResult.NotAvailable;
        }

        public LoadResult Load(ref string data, string filename)
        {
            if (!_isMounted)
            {
                IDrasarioLogger.LogError<CoreTags.Savegame>("Savegame", "Savegame target has not been mounted.");
                return LoadResult.NotMounted;
            }

            // Loads reserve the name too, so reads and writes of one file exclude each other, and
            // so do two overlapping reads.
            if (!_filesInWriting.Contains(filename))
            {
                _filesInWriting.Add(filename);
                LoadResult res = _internal.Load(ref data, filename);
                _filesInWriting.Remove(filename);
                return res;
            }

            return LoadResult.NotAvailable;
        }

        public async Task<StringAsyncLoadResult> LoadStringAsync(string filename)
        {
            if (!_filesInWriting.Contains(filename))
            {
                _filesInWriting.Add(filename);
                StringAsyncLoadResult res = await _internal.LoadStringAsync(filename);
                _filesInWriting.Remove(filename);
                return res;
            }

            // A busy file yields the shared EMPTY result (NotAvailable with an empty string)
            // instead of a new object.
            return StringAsyncLoadResult.EMPTY;
        }

        public LoadResult Load(ref byte[] data, string filename)
        {
            // Cleared before any check, so every early return leaves data null.
            data = null;

            if (!_isMounted)
            {
                IDrasarioLogger.LogError<CoreTags.Savegame>("Savegame", "Savegame target has not been mounted.");
                return LoadResult.NotMounted;
            }

            if (_filesInWriting.Contains(filename))
                return LoadResult.NotAvailable;

            _filesInWriting.Add(filename);
            LoadResult res = _internal.Load(ref data, filename);
            _filesInWriting.Remove(filename);
            return res;
        }

        public async Task<ByteArrayAsyncLoadResult> LoadByteAsync(string filename, System.Threading.CancellationToken token)
        {
            if (!_filesInWriting.Contains(filename))
            {
                _filesInWriting.Add(filename);
                ByteArrayAsyncLoadResult res = await _internal.LoadByteAsync(filename, token);
                _filesInWriting.Remove(filename);
                return res;
            }

            // The token is only passed on to the inner writer. A busy file returns the shared NULL
            // result.
            return ByteArrayAsyncLoadResult.NULL;
        }

        public void Delete(string filename)
        {
            // A busy name makes the delete do nothing, and the caller gets no result that shows
            // it.
            if (!_filesInWriting.Contains(filename))
            {
                _filesInWriting.Add(filename);
                _internal.Delete(filename);
                _filesInWriting.Remove(filename);
            }
        }

        public async Task DeleteAsync(string filename)
        {
            if (!_filesInWriting.Contains(filename))
            {
                _filesInWriting.Add(filename);
                await _internal.DeleteAsync(filename);
                _filesInWriting.Remove(filename);
            }
        }

        public void DeleteDirectory(string directoryName)
        {
            // Directory names share the list with file names, so a directory and a file with the
            // same name block each other.
            if (!_filesInWriting.Contains(directoryName))
            {
                _filesInWriting.Add(directoryName);
                _internal.DeleteDirectory(directoryName);
                _filesInWriting.Remove(directoryName);
            }
        }

        public async Task DeleteDirectoryAsync(string directoryName)
        {
            if (!_filesInWriting.Contains(directoryName))
            {
                _filesInWriting.Add(directoryName);
                await _internal.DeleteDirectoryAsync(directoryName);
                _filesInWriting.Remove(directoryName);
            }
        }

        public async Task<bool> MountAsync()
        {
            IDrasarioLogger.LogError<ILoggerTag>("Mount: " + _internal.GetType().ToString());

            bool res = await _internal.MountAsync();
            // Only a true result sets the flag. A failed mount leaves any earlier mounted state
            // unchanged.
            if (res)
            {
                _isMounted = true;
            }
            return res;
        }

        public void Unmount()
        {
            // The guard makes the inner Unmount run once per mount, and the flag is cleared before
            // the call.
            if (_isMounted)
            {
                _isMounted = false;
                _internal.Unmount();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            InstantiateInternal();
        }

        protected override void OnNullify()
        {
            // Unmounts while the inner writer still exists and resets the static flag, before the
            // writer reference is dropped.
            Unmount();
            _internal = null;
            base.OnNullify();
        }

        private void InstantiateInternal()
        {
            _internal = new SavegameWriter_default();
        }
    }
}
