/*
 * String helpers for splitting and joining file paths; backslashes are first turned into the
 * forward-slash separator set in the static constructor. DecomposeFilePath does the splitting for
 * GetPath and GetFileName, and ComposeFilePath joins the parts again.
 */
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [StaticConstructorAttribute]
    public class TrackHelpers
    {
        static TrackHelpers()
        {
            DirectorySeparator = "/";
        }

        public static readonly string DirectorySeparator;

        public static string NormalizePath(string path)
        {
            path = path.Replace("\\", DirectorySeparator);
            return path;
        }

        public static string GetPath(string filePath)
        {
            string path;
            string fileName;
            string extension;

            DecomposeFilePath(filePath, out path, out fileName, out extension);

            return path;
        }

        public static string GetFileName(string filePath)
        {
            string path;
            string fileName;
            string extension;

            DecomposeFilePath(filePath, out path, out fileName, out extension);

            return fileName;
        }

        public static string GetPathName(string path)
        {
            path = NormalizePath(path);
            // Returns the text after the last separator, or an empty string when there is none,
            // unlike GetFileName, which returns the whole input then.
            int index = path.LastIndexOf(DirectorySeparator);
            if (index < 0) path = string.Empty;
            else path = path.Substring(index + 1);
            return path;
        }

        public static string GetParentPath(string path)
        {
            path = NormalizePath(path);
            int index = path.LastIndexOf(DirectorySeparator);
            if (index < 0) path = string.Empty;
            else path = path.Substring(0, index);
            return path;
        }

        public static string RemoveExtension(string filePath)
        {
            int index = filePath.LastIndexOf('.');
            // index > 0 leaves a name whose only dot is its first character, such as .cfg,
            // unchanged.
            if (index > 0)
                return filePath.Substring(0, index);
            return filePath;
        }

        public static void DecomposeFilePath(string filePath, out string path, out string fileName, out string extension)
        {
            // Example: a\b\c.tar.gz becomes path a/b, fileName c.tar and extension gz, since both
            // splits use the last match.
            filePath = NormalizePath(filePath);

            var index = filePath.LastIndexOf(DirectorySeparator);
            if (index < 0)
            {
                path = string.Empty;
                fileName = filePath;
            } else
            {
                path     = filePath.Substring(0, index);
                fileName = filePath.Substring(index + 1);
            }

            index = fileName.LastIndexOf('.');
            if (index < 0)
            {
                extension = string.Empty;
            } else
            {
                extension = fileName.Substring(index + 1);
                fileName  = fileName.Substring(0, index);
            }
        }

        public static string ComposeFilePath(string path, string fileName, string extension)
        { 
            // Reverses DecomposeFilePath: an empty extension adds no dot and an empty path adds no
            // separator, so a/b, c and gz give a/b/c.gz.
            if (!string.IsNullOrEmpty(extension))
                fileName += "." + extension;

            if (string.IsNullOrEmpty(path))
                return fileName;

            return path + DirectorySeparator + fileName;
        }
    }
}
