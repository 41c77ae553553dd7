/*
 * Stores named boolean flags on disk, where a flag is true exactly when a file exists at the path
 * given as its name.
 */
using System.IO;
using UnityEngine;

namespace Drasario.Dtd
{
    public class GlobalSettings
    {
        public static bool GetBool(string name)
        {
            if (File.Exists(name)) { return true; }
            return false;
        }
        /// <summary>
        /// Setting true creates an empty file only if it is missing, and setting false deletes it
        /// only if present, so repeating a call changes nothing.
        /// </summary>
        public static void SetBool(string name, bool value)
        {
            string path = name;
            if (value)
            {
                if (!File.Exists(path))
                {
                    // Disposing the stream from File.Create closes the new file at once.
                    using (File.Create(path)) { }
                }
            }
            else
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
    }
}
