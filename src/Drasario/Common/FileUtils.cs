/*
 * Static wrappers over System.IO for writing, reading and deleting files and directory trees, and
 * for checking whether they exist. SaveBytesToDisk, DeleteFromDisk and TryDeleteFromDisk first
 * call RemoveReadOnly on their target. That clears the read-only attribute and logs a warning, so
 * read-only files are overwritten or removed instead of making File.Open or File.Delete fail. The
 * recursive helpers work depth-first. Paths ending in .meta are handled specially in the delete
 * warning and in the emptiness check.
 */
using System.IO;
using UnityEngine;

namespace Drasario.Common
{
    public class FileUtils
    {
        public static void CreateDirectory(string directoryPath)
        {
            // Directory.CreateDirectory creates every missing parent and does nothing when the
            // directory already exists, so callers can call this unconditionally.
            Directory.CreateDirectory(directoryPath);
        }

        //Replace the previous file

        public static void SaveBytesToDisk(string filePath, byte[] bytesContent)
        {
            // Parent folders are created first so File.Open does not fail on a missing directory.
            CreateDirectory(Path.GetDirectoryName(filePath));
            // FileMode.Create throws UnauthorizedAccessException on a read-only file, so the
            // attribute is cleared first; a path that does not exist yet is left alone by
            // RemoveReadOnly.
            RemoveReadOnly(filePath);

            // FileMode.Create truncates an existing file, so the old content is fully replaced
            // rather than appended to.
            using (BinaryWriter stream = new BinaryWriter(File.Open(filePath, FileMode.Create)))
            {
                // Writing a byte array through BinaryWriter adds no length prefix, so the file
                // holds exactly bytesContent and ReadBytesFromDisk returns it unchanged.
                stream.Write(bytesContent);
            }
        }

        public static byte[] ReadBytesFromDisk(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }

        public static bool TryReadBytesFromDisk(string filePath, out byte[] bytes)
        {
            // A missing file gives false and null bytes instead of the FileNotFoundException that
            // ReadBytesFromDisk would throw.
            if (File.Exists(filePath))
            {
                bytes = FileUtils.ReadBytesFromDisk(filePath);

                return true;
            }
            else
            {
                bytes = null;
            }

            return false;
        }

        public static void DeleteFromDisk(string path)
        {
            // For a directory this clears read-only only on the directory and its direct files,
            // because applyToSubFolders keeps its default of false.
            RemoveReadOnly(path);

            // A path that is neither a file nor a directory is silently ignored here, whereas
            // TryDeleteFromDisk warns about it.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        public static bool TryDeleteFromDisk(string path)
        {
            RemoveReadOnly(path);

            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                return true;
            }
            else if (Path.GetExtension(path) != ".meta")
            {
                IDrasarioLogger.LogWarning<CommonRuntimeTags>("Cannot delete " + path + ". Not found.");
            }
            return false;
        }

        public static void ClearAndDeleteDirectory(string directoryPath)
        {
            // Deletes every file and subdirectory under directoryPath but leaves directoryPath
            // itself in place.
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
        
            foreach (FileInfo file in directoryInfo.GetFiles())
            {
                file.Delete();
            }

            foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
            {
                // Each subdirectory is emptied recursively first, because the parameterless
                // DirectoryInfo.Delete only removes empty folders.
                ClearAndDeleteDirectory(subDirectory.FullName);
                subDirectory.Delete();
            }
        }

        public static void ClearEmptyDirectories(string directoryPath)
        {
            // Children are processed before the emptiness check, so a folder holding only empty
            // folders is itself empty by then and is removed in the same pass; directoryPath
            // itself is never deleted.
            foreach (var directory in Directory.GetDirectories(directoryPath))
            {
                ClearEmptyDirectories(directory);

                if (Directory.GetFiles(directory).Length == 0 && Directory.GetDirectories(directory).Length == 0)
                {
                    Directory.Delete(directory, false);
                }
            }
        }

        public static bool IsFilePresent(string path)
        {
            return File.Exists(path);
        }

        public static bool IsDirectoryPresent(string path)
        {
            return Directory.Exists(path);
        }

        public static bool IsDirectoryEmpty(string path, bool ignoreMetaFile = true)
        {
            // Searches the whole tree but counts only files, so a tree made only of empty folders
            // counts as empty.
            var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories); 

            // With ignoreMetaFile, a tree whose only files are .meta files also counts as empty.
            if (ignoreMetaFile)
            {
                int filteredCount = 0;
                foreach (string file in files)
                {
                    if (Path.GetExtension(file) != ".meta")
                    {
                        filteredCount++;
                    }
                }

                return filteredCount == 0;
            }

            return files.Length == 0;
        }

        /// <summary>
        /// Detect if a file is readOnly. If yes, we remove its readOnly attribute and leave a warning
        /// to checkout the file before changing it next time.
        /// </summary>
        public static void RemoveReadOnly(string path, bool applyToSubFolders = false)
        {
            if (File.Exists(path))
            {
                FileAttributes attributes = File.GetAttributes(path);
                // The attribute is changed and a warning is logged only when the file really is
                // read-only.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attributes = attributes & ~FileAttributes.ReadOnly;
                    File.SetAttributes(path, attributes);
                
                    int retValue = 0;
                    string systemMessage = "";

                    if (retValue != 0)
                    {
                        systemMessage = "Perforce checkout succeeded";
                    }
                    else
                    {
                        systemMessage = "Perforce checkout failed";
                    }

                    IDrasarioLogger.LogWarning<CommonRuntimeTags>("The file " + Path.GetFileName(path) + " readOnly status has been removed automatically.\n" +
                        systemMessage);
                }
            }
            else if (Directory.Exists(path))
            {
                DirectoryInfo directory = new DirectoryInfo(path);
                // For a directory, the attribute is cleared and the warning is logged on every
                // call, whether or not the directory was read-only.
                directory.Attributes = directory.Attributes & ~FileAttributes.ReadOnly;

                IDrasarioLogger.LogWarning<CommonRuntimeTags>("The directory " + Path.GetFileName(path) + " readOnly status has been removed automatically.\n");

                foreach (string file in Directory.GetFiles(path))
                {
                    RemoveReadOnly(file, false);
                }

                // Direct files are always processed; subfolders only when applyToSubFolders is
                // set, and then true is passed down so the whole tree is covered.
                if (applyToSubFolders)
                {
                    foreach (string subDirectory in Directory.GetDirectories(path))
                    {
                        RemoveReadOnly(subDirectory, true);
                    }
                }
            }
        }
    }
}
