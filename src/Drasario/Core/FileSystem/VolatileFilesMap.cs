/*
 * An unversioned, volatile files map that accepts only the categories listed in _handledCategories
 * and can delete its tracked local files when cleared.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;


namespace Drasario.Core.FileSystem
{
	public class VolatileFilesMap : IFilesMap
    {
        #region Constants

        public static readonly string FilesMapName = "VolatileFilesMap";

        #endregion

        #region Fields

        /// <summary>
        /// Category names are matched exactly with List.Contains, so a name differing only in case
        /// is not handled.
        /// </summary>
        private static List<string> _handledCategories = new List<string>() { "CarGhost", "LogFile" };

        #endregion


        #region Methods

        /// <summary>
        /// With deleteFiles, each tracked file is deleted through local storage before the entries
        /// are dropped; empty directories under the versioned files folder are pruned in either
        /// case, and the base Clear receives false since any deletion already happened here.
        /// </summary>
        public override void Clear(bool deleteFiles = false)
        {
            if (deleteFiles)
            {
                foreach (var file in _filesDictionary.Values)
                {
                    FileSystemSingleton.Instance.Local.TryDeleteLocalFile(file.Name);
                }
            }

            FileUtils.ClearEmptyDirectories(FileSystemSingleton.GetPersistentDataFilePath(Paths.VersionedFilesFolderName, ""));

            base.Clear(false);
        }

        public override bool IsVolatile() { return true; }

        public override bool IsVersioned() { return false; }

        public override bool _HandleCategory(string category)
        {
            return _handledCategories.Contains(category);
        }

        /// <summary>
        /// Uses ScriptableObject.CreateInstance because this map is a ScriptableObject and is not
        /// built with new.
        /// </summary>
        public static VolatileFilesMap CreateInstance()
        {
            return ScriptableObject.CreateInstance<VolatileFilesMap>();
        }

        #endregion
    }
}
