/*
 * Stores save data as files under Unity's persistent data path, resolving every name through
 * FormatPath. FormatPath appends ".json" to extensionless names, except for byte data and
 * directories, which keep their names as given. Text and byte saves also create any missing
 * folders named in the path first. Most async methods run the synchronous version and return a
 * completed task; only LoadStringAsync and LoadByteAsync read the file asynchronously. Saving is
 * always authorized, and mounting always succeeds.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using Drasario.Common;

using UnityEngine;


namespace Drasario.Core.Savegame.Internal
{
    /// <summary>
    /// Default save game writer
    /// </summary>
    public sealed class SavegameWriter_default : ISavegameWriter
    {
        /// <summary>
        /// Ends with a separator, so FormatPath can concatenate relative names directly.
        /// </summary>
        private static readonly string ROOT_FOLDER = Application.persistentDataPath + "/";
        
        private const int DEFAULT_BUFFER_SIZE = 4096;
        /// <summary>
        /// Asynchronous requests overlapped I/O so ReadAsync does not block a thread, and
        /// SequentialScan hints that the file is read front to back.
        /// </summary>
        private const FileOptions DEFAULT_OPTIONS = FileOptions.Asynchronous | FileOptions.SequentialScan;

        
        public bool HandleAsync { get { return true; } }

        public string GameSaveRootDirectory { get { return ROOT_FOLDER; } }


        public bool GetAuthorizeSave() { return true; }

        /// <summary>
        /// Ignored; GetAuthorizeSave always returns true.
        /// </summary>
        public void SetAuthorizeSave(bool value) {}


        public void Delete(string filename)
        {
            var filepath = FormatPath(filename, false, false);

            // Missing files are skipped, so deleting the same name twice does not throw.
            if (File.Exists(filepath)) File.Delete(filepath);
        }

        public Task DeleteAsync(string filename)
        {
            Delete(filename);

            return Task.CompletedTask;
        }

        public void DeleteDirectory(string directoryName)
        {
            var dir = FormatPath(directoryName, true, false);

            // Deletes recursively, removing all files and subfolders with it.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        public Task DeleteDirectoryAsync(string filename)
        {
            DeleteDirectory(filename);

            return Task.CompletedTask;
        }

        public string[] GetFileNamesFromDirectory(string directoryPath)
        {
            var directory                       = FormatPath(directoryPath, true, false);

            if (Directory.Exists(directory))
            {
                // Directory.GetFiles returns paths that include the directory and covers only
                // direct children. Each path is cut down to its file name, so "slots/a.json" comes
                // back as "a.json".
                var paths = Directory.GetFiles(directory);

                for (var iPath = 0; iPath < paths.Length; ++iPath)
                {
                    paths[iPath]                = Path.GetFileName(paths[iPath]);
                }

                return paths;
            }

            // Null, not an empty array, signals that the directory does not exist.
            return null;
        }

        public Task<string[]> GetFileNamesFromDirectoryAsync(string directoryPath)
        {
            return Task.FromResult(GetFileNamesFromDirectory(directoryPath));
        }


        public async Task<bool> MountAsync()
        {
            return await Task.FromResult(true);
        }

        public void Unmount() {}


        public bool HasSave(string filename)
        {
            return File.Exists(FormatPath(filename, false, false));
        }

        public Task<bool> HasSaveAsync(string filename)
        {
            return Task.FromResult(HasSave(filename));
        }

        public bool HasDirectory(string directoryName)
        {
            return Directory.Exists(FormatPath(directoryName, true, false));
        }

        public Task<bool> HasDirectoryAsync(string directoryName)
        {
            return Task.FromResult(HasDirectory(directoryName));
        }


        public SaveResult Save(string data, string filename)
        {
            // The third argument creates missing folders before writing, so "slot1/profile" gets
            // the slot1 folder and is written as slot1/profile.json.
            var filepath = FormatPath(filename, false, true);

            // FileMode.OpenOrCreate does not truncate, so an existing file is emptied first;
            // otherwise a shorter new save would leave the tail of the old one behind.
            if (File.Exists(filepath)) File.WriteAllText(filepath, string.Empty);

            using (var fileStream = new FileStream(filepath, FileMode.OpenOrCreate)) {

                using (var writer = new StreamWriter(fileStream)) {

                    writer.Write(data);
                }
            }

            return SaveResult.Success;
        }

        public Task<SaveResult> SaveAsync(string data, string filename)
        {
            return Task.FromResult(Save(data, filename));
        }

        public SaveResult Save(byte[] data, string filename)
        {
            // Byte saves keep the name exactly as given, with no ".json" added.
            var filepath = FormatPath(filename, true, true);

            // Emptied for the same reason as the text save; WriteAllText with an empty string
            // leaves a zero-length file.
            if (File.Exists(filepath)) File.WriteAllText(filepath, string.Empty);

            using (var fileStream = new FileStream(filepath, FileMode.OpenOrCreate)) {

                using (var writer = new BinaryWriter(fileStream)) {

                    // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so
                    // Load(ref byte[]) can read the whole file back.
                    writer.Write(data);
                }
            }

            return SaveResult.Success;
        }

        public Task<SaveResult> SaveAsync(byte[] data, string filename)
        {
            return Task.FromResult(Save(data, filename));
        }

        public LoadResult Load(ref string data, string filename)
        {
            var filepath = FormatPath(filename, false, false);

            // A missing file yields NoFile, with data set to an empty string rather than left
            // unchanged.
            if (!File.Exists(filepath)) {

                data = string.Empty;

                return LoadResult.NoFile;
            }

            var sdata = string.Empty;

            using (var fileStream = new FileStream(filepath, FileMode.Open)) {

                using (var reader = new StreamReader(fileStream)) {

                    sdata = reader.ReadToEnd();
                }
            }

            data = sdata;

            return LoadResult.Success;
        }

        public async Task<StringAsyncLoadResult> LoadStringAsync(string filename)
        {
            var                   data          = string.Empty;
            var                   loadResult    = LoadResult.Error;
            // Like Load(ref string), this resolves the name with ".json" appended when there is no
            // extension, so a name saved through Save(string) is found here.
            var                   filepath      = FormatPath(filename, false, false);

            if (File.Exists(filepath))
            {
                using (new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read, DEFAULT_BUFFER_SIZE, DEFAULT_OPTIONS))
                {
                    using (var                    reader        = new StreamReader(filepath, true))
                    {
                        data                      = await reader.ReadToEndAsync();
                        // An empty file reports Empty, unlike the synchronous Load, which reports
                        // Success for it.
                        loadResult                = string.IsNullOrEmpty(data) ? LoadResult.Empty : LoadResult.Success;
                    }
                }
            }
            else
            {
                loadResult                    = LoadResult.NoFile;
            }

            return new StringAsyncLoadResult(loadResult, data);
        }

        public LoadResult Load(ref byte[] data, string filename)
        {
            var filepath = FormatPath(filename, true, false);

            if (!File.Exists(filepath)) {

                // Byte loads report a missing file with null data.
                data = null;

                return LoadResult.NoFile;
            }

            var bytes = new List<byte>();

            using (var fileStream = new FileStream(filepath, FileMode.Open)) {

                using (var reader = new BinaryReader(fileStream)) {

                    // Reads the whole file in one call, with the stream length cast to int.
                    bytes.AddRange(reader.ReadBytes((int) reader.BaseStream.Length));
                }
            }

            data = bytes.ToArray();

            return LoadResult.Success;
        }

        public async Task<ByteArrayAsyncLoadResult> LoadByteAsync(string filename, CancellationToken token)
        {
            var                   data          = (byte[]) null;
            var                   loadResult    = LoadResult.Error;
            var                   filepath      = FormatPath(filename, true, false);

            if (File.Exists(filepath))
            {
                using (var              stream        = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read, DEFAULT_BUFFER_SIZE, DEFAULT_OPTIONS))
                {
                    var                     index         = 0;
                    // The buffer is sized from the stream length up front and filled by repeated
                    // reads, since ReadAsync may return fewer bytes than asked for.
                    var                     count         = (int) stream.Length;
                    var                     bytes         = new byte[count];

                    while (count > 0)
                    {
                        int                     current;
                        try
                        {
                            // A cancelled read throws OperationCanceledException, which is caught
                            // and ends the loop instead of propagating.
                            current                   = await stream.ReadAsync(bytes, index, count, token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        index                     += current;
                        count                     -= current;
                    }

                    // On cancellation the partly filled buffer is still returned, and the result
                    // is set to Cancelled.
                    data                      = bytes;

                    loadResult                = token.IsCancellationRequested ? LoadResult.Cancelled : data == null ? LoadResult.Empty : LoadResult.Success;
                }
            }
            else
            {
                loadResult                = LoadResult.NoFile;
            }

            return new ByteArrayAsyncLoadResult(loadResult, data);
        }


        private static string FormatPath(string filepath, bool noExt = false, bool autoCreateFolders = true)
        {
            if (autoCreateFolders)
            {
                // Only Save(string) and Save(byte[]) pass true here; every read, delete and
                // existence check resolves paths without touching folders.
                AutoCreateFolders(ROOT_FOLDER, filepath);
            }

            // For example, "profile" becomes ROOT_FOLDER + "profile.json", while "profile.dat", or
            // any name with noExt set, is used as given.
            return noExt || Path.HasExtension(filepath) ? ROOT_FOLDER + filepath : ROOT_FOLDER + filepath + ".json";
        }

        private static void AutoCreateFolders(string root, string path)
        {
            // A bare file name has no directory part, so nothing is created.
            var directoriesString = Path.GetDirectoryName(path);

            if (directoriesString.IsNullOrWhiteSpace())
            {
                return;
            }

            var directories = directoriesString.Split(Path.AltDirectorySeparatorChar);
            var dirPath = string.Empty;

            // Builds each prefix in turn, so "a/b/file" creates a/ and then a/b/ under the root.
            for (int i = 0, n = directories.Length; i < n; i++)
            {
                dirPath = dirPath + directories[i] + Path.AltDirectorySeparatorChar;
                var dir = root + Path.AltDirectorySeparatorChar + dirPath;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
        }

        /// <summary>
        /// Conditional means calls to DebugLog are removed at compile time unless SAVEGAME_DBG_LOG
        /// is defined.
        /// </summary>
        [System.Diagnostics.Conditional("SAVEGAME_DBG_LOG")]
        private void DebugLog(string msg)
        {
            IDrasarioLogger.Log<CoreTags.Savegame>("Savegame DEBUG", msg);
        }
        
    }

}
