/*
 * A files map that layers its own entries over an optional chain of base maps. Its own files live
 * in the inherited _filesDictionary, and most queries first ask the base class, then recurse into
 * _baseFilesMap and keep base results only when GetVersionedFileState calls the name Inherited or
 * Unknown, so names this map overrides or excludes are not reported from the base. The exclusion
 * set hides chosen base files from this map without changing the base. Read and Write serialize
 * the whole chain recursively, each nested base map followed by this map's exclusion list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Drasario.Common;
using Drasario.Serialization;
using BinaryWriter = Drasario.Serialization.BinaryWriter;
using UnityEngine;


namespace Drasario.Core.FileSystem
{
    [Serializable]
    public sealed class VersionedFilesMap : IFilesMap
    {
        #region Fields

        /// <summary>
        /// Names of base-chain files this map hides; set back to null rather than left empty once
        /// the last name is restored, and IsFileExcluded tolerates null.
        /// </summary>
        [SerializeField] private SerializableHashSet<string> _excludedFilesSet;
        [SerializeField] private int _clientDatabaseVersion;
        /// <summary>
        /// Next map in the chain; it may have its own base, so lookups can recurse several levels.
        /// </summary>
        [SerializeField] private VersionedFilesMap _baseFilesMap;

        private bool _isUpdated;

        #endregion


        #region Properties

        ///<summary>If this value is true at the end of the file installation process, then the database version
        /// saved on the device will be updated with the latest version value.</summary>
        public bool IsUpdated
        {
            get { return _isUpdated; }
            set { _isUpdated = value; }
        }

        public int ClientDatabaseVersion
        {
            get { return _clientDatabaseVersion; }
            set
            {
                if (_clientDatabaseVersion != value)
                {
                    _clientDatabaseVersion = value;
                }
            }
        }

        public VersionedFilesMap BaseFilesMap
        {
            get { return _baseFilesMap; }
            set { _baseFilesMap = value; }
        }

        #endregion


        #region Methods

        public override bool IsVolatile() { return false; }

        public override bool IsVersioned() { return true; }

        /// <summary>
        /// Resets the update flag and version, then passes false to the base Clear whatever
        /// deleteFiles says; the base map link and the exclusion set are left as they are.
        /// </summary>
        public override void Clear(bool deleteFiles = false)
        {
            _isUpdated = false;
            _clientDatabaseVersion = 0;

            base.Clear(false);
        }

        /// <summary>
        /// The cast throws InvalidCastException when the source is not a VersionedFilesMap. The
        /// exclusion set is copied into a new set so later edits stay separate, while the base map
        /// reference is shared, so both maps point at the same base object.
        /// </summary>
        public override void CloneFrom(IFilesMap sourceFilesMap)
        {
            base.CloneFrom(sourceFilesMap);

            var source = (VersionedFilesMap)sourceFilesMap;

            _isUpdated = source._isUpdated;
            _clientDatabaseVersion = source._clientDatabaseVersion;
            _baseFilesMap = source._baseFilesMap;
            if (source._excludedFilesSet != null)
                _excludedFilesSet = new SerializableHashSet<string>(source._excludedFilesSet);
            else
                _excludedFilesSet = null;
        }

        /// <summary>
        /// Returns int.MinValue when GetFiles() lists no files.
        /// </summary>
        public int GetMaxUniqueId()
        {
            IList<MetaFile> allFiles = GetFiles();
            int maxUniqueId = int.MinValue;

            for (int i = 0; i < allFiles.Count; ++i)
            {
                if (maxUniqueId < allFiles[i].UniqueId)
                    maxUniqueId = allFiles[i].UniqueId;
            }

            return maxUniqueId;
        }

        /// <summary>
        /// In this map and somewhere in the base chain is Overridden, only here is Root, only in
        /// the chain is Excluded or Inherited depending on this map's exclusion set, and nowhere is
        /// Unknown. The chain test recurses, and any non-Unknown state in the base, Excluded there
        /// included, counts as present.
        /// </summary>
        public IVersionedFileState GetVersionedFileState(string filename)
        {
            bool inSelfFiles = (_filesDictionary.ContainsKey(filename));
            bool inBaseMap = (BaseFilesMap != null && BaseFilesMap.GetVersionedFileState(filename) != IVersionedFileState.Unknown);

            if (inSelfFiles)
            {
                if (inBaseMap)
                {
                    return IVersionedFileState.Overridden;
                }
                else
                {
                    return IVersionedFileState.Root;
                }
            }
            else
            {
                if (inBaseMap)
                {
                    if (IsFileExcluded(filename))
                    {
                        return IVersionedFileState.Excluded;
                    }
                    else
                    {
                        return IVersionedFileState.Inherited;
                    }
                }
            }

            return IVersionedFileState.Unknown;
        }

        /// <summary>
        /// Returns null, not an empty list, when there is no base map; otherwise the chain ordered
        /// from the direct base down to the deepest one.
        /// </summary>
        public List<VersionedFilesMap> RetrieveAscendingBaseMaps()
        {
            List<VersionedFilesMap> allBaseMaps = null;

            if (_baseFilesMap != null)
            {
                VersionedFilesMap traversingFilesMap = _baseFilesMap;

                allBaseMaps = new List<VersionedFilesMap>();

                while (traversingFilesMap != null)
                {
                    allBaseMaps.Add(traversingFilesMap);
                    traversingFilesMap = traversingFilesMap.BaseFilesMap;
                }
            }

            return allBaseMaps;
        }

        /// <summary>
        /// Returns all the file names referenced by this FilesMap while acting as the base FilesMap of others FilesMap.
        /// </summary>
        /// Which means that the overriden files as well as the excluded ones won't be reported.
        public override List<string> GetFilesNameFromCategory(string filesCategory)
        {
            // Own names come first; base names whose state is Overridden are dropped because this
            // map has its own entry for them, and Excluded ones are dropped to hide them.
            List<string> fileNames = base.GetFilesNameFromCategory(filesCategory); ;

            if (_baseFilesMap != null)
            {
                List<string> baseFileNames = _baseFilesMap.GetFilesNameFromCategory(filesCategory);

                for (int i = 0; i < baseFileNames.Count; ++i)
                {
                    var fileState = GetVersionedFileState(baseFileNames[i]);
                    if (fileState == IVersionedFileState.Inherited || fileState == IVersionedFileState.Unknown)
                    {
                        fileNames.Add(baseFileNames[i]);
                    }
                }
            }

            return fileNames;
        }

        /// <summary>
        /// Returns all the file names referenced by this FilesMap while acting as the base FilesMap of others FilesMap.
        /// </summary>
        /// <param name="alsoExcludedFiles">True so the excluded files are also returned</param> 
        /// The overriden (by FilesMap's children) file names won't be reported.
        public List<string> GetFilesNameFromCategory(string filesCategory, bool alsoExcludedFiles)
        {
            // Same merge as the override above, except alsoExcludedFiles keeps names excluded by
            // this map; the recursive call uses the one-argument overload, so names excluded
            // deeper in the chain stay hidden.
            List<string> fileNames = base.GetFilesNameFromCategory(filesCategory);

            if (_baseFilesMap != null)
            {
                List<string> baseFileNames = _baseFilesMap.GetFilesNameFromCategory(filesCategory);

                for (int i = 0; i < baseFileNames.Count; ++i)
                {
                    var fileState = GetVersionedFileState(baseFileNames[i]);
                    if (fileState == IVersionedFileState.Inherited || fileState == IVersionedFileState.Unknown
                        || (fileState == IVersionedFileState.Excluded && alsoExcludedFiles == true))
                    {
                        fileNames.Add(baseFileNames[i]);
                    }
                }
            }

            return fileNames;
        }

        public override List<MetaFile> GetDirtyFiles(string filesCategory = "None")
        {
            // A dirty base file is reported only when this map neither overrides nor excludes it.
            List<MetaFile> dirtyFiles = base.GetDirtyFiles(filesCategory);

            if (_baseFilesMap != null)
            {
                List<MetaFile> baseDirtyFiles = _baseFilesMap.GetDirtyFiles(filesCategory);

                for (int i = 0; i < baseDirtyFiles.Count; ++i)
                {
                    var fileState = GetVersionedFileState(baseDirtyFiles[i].Name);
                    if (fileState == IVersionedFileState.Inherited || fileState == IVersionedFileState.Unknown)
                    {
                        dirtyFiles.Add(baseDirtyFiles[i]);
                    }
                }
            }

            return dirtyFiles;
        }

        public override List<MetaFile> GetNotDeletedFiles(string filesCategory = "None")
        {
            // Applies the same Inherited-or-Unknown filter to base results as GetDirtyFiles.
            List<MetaFile> notDeletedFiles = base.GetNotDeletedFiles(filesCategory);

            if (_baseFilesMap != null)
            {
                List<MetaFile> baseNotDeletedFiles = _baseFilesMap.GetNotDeletedFiles(filesCategory);

                for (int i = 0; i < baseNotDeletedFiles.Count; ++i)
                {
                    var fileState = GetVersionedFileState(baseNotDeletedFiles[i].Name);
                    if (fileState == IVersionedFileState.Inherited || fileState == IVersionedFileState.Unknown)
                    {
                        notDeletedFiles.Add(baseNotDeletedFiles[i]);
                    }
                }
            }

            return notDeletedFiles;
        }

        public override List<MetaFile> GetDeletedFiles(string filesCategory = "None")
        {
            // Same filter, so a file deleted in a base map but overridden or excluded here is not
            // reported as deleted.
            List<MetaFile> deletedFiles = base.GetDeletedFiles(filesCategory);

            if (_baseFilesMap != null)
            {
                List<MetaFile> baseDeletedFiles = _baseFilesMap.GetDeletedFiles(filesCategory);

                for (int i = 0; i < baseDeletedFiles.Count; ++i)
                {
                    var fileState = GetVersionedFileState(baseDeletedFiles[i].Name);
                    if (fileState == IVersionedFileState.Inherited || fileState == IVersionedFileState.Unknown)
                    {
                        deletedFiles.Add(baseDeletedFiles[i]);
                    }
                }
            }

            return deletedFiles;
        }

        /// <summary>
        /// Copies only this map's own entries into a new read-only list, leaving base-chain files
        /// out; later changes to the map do not alter this snapshot.
        /// </summary>
        public ReadOnlyCollection<MetaFile> GetSelfFiles()
        {
            return new List<MetaFile>(_filesDictionary.Values).AsReadOnly();
        }

        protected override void FillWithFiles(ref List<MetaFile> internalMetaFiles)
        {
            base.FillWithFiles(ref internalMetaFiles);

            if (_baseFilesMap != null)
            {
                // Marks where the appended base entries start, so the exclusion pass below
                // inspects only base entries and never removes this map's own.
                int allFilesCount = internalMetaFiles.Count;
                // The base map runs this same method, so the appended range already reflects the
                // deeper chain and the base's own exclusions.
                _baseFilesMap.FillWithFiles(ref internalMetaFiles);

                // Base entries whose name is in the exclusion set are removed from the list.
                for(int i = internalMetaFiles.Count - 1; i > allFilesCount - 1; --i)
                {
                    // Walks backwards so RemoveAt does not shift entries not yet visited: with 3
                    // own entries and 7 after filling, indexes 6 down to 3 are checked.
                    if (IsFileExcluded(internalMetaFiles[i].Name) == true)
                    {
                        internalMetaFiles.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// An entry in this map wins; only a miss falls back to the base chain.
        /// </summary>
        public override MetaFile GetFile(string fileName)
        {
            MetaFile searchedFile = base.GetFile(fileName);

            if (searchedFile == null && _baseFilesMap != null)
            {
                return _baseFilesMap.GetFile(fileName);
            }

            return searchedFile;
        }

        /// <summary>
        /// A miss here falls back to the base chain unless this map excludes the name; each base
        /// level then applies its own exclusions.
        /// </summary>
        public override bool _IsFilePresent(string fileName)
        {
            bool fileFound = base._IsFilePresent(fileName);

            if (fileFound == false && _baseFilesMap != null && IsFileExcluded(fileName) == false)
            {
                return _baseFilesMap._IsFilePresent(fileName);
            }

            return fileFound;
        }

        /// <summary>
        /// onlySelfFiles stops the search at this map; alsoExcludedFiles lets excluded names
        /// through and is passed down, so every level ignores its exclusions.
        /// </summary>
        public bool _IsFilePresent(string fileName, bool alsoExcludedFiles, bool onlySelfFiles)
        {
            bool fileFound = base._IsFilePresent(fileName);

            if (onlySelfFiles == false && fileFound == false && _baseFilesMap != null
                && (alsoExcludedFiles == true || IsFileExcluded(fileName) == false))
            {
                return _baseFilesMap._IsFilePresent(fileName, alsoExcludedFiles, onlySelfFiles);
            }

            return fileFound;
        }

        /// <summary>
        /// Combines presence through the chain with GetDirtyStatus, treating a Deleted status as
        /// unavailable.
        /// </summary>
        public override bool _IsFileAvailable(string fileName)
        {
            return _IsFilePresent(fileName) && GetDirtyStatus(fileName) != IFileDirtyStatus.Deleted;
        }

        /// <summary>
        /// When the rule above says unavailable, asks the base chain again with alsoExcludedFiles,
        /// so an excluded base name can still count when that flag is true.
        /// </summary>
        public bool _IsFileAvailable(string fileName, bool alsoExcludedFiles)
        {
            bool fileFound = _IsFileAvailable(fileName);

            if (fileFound == false && _baseFilesMap != null
                && (alsoExcludedFiles == true || IsFileExcluded(fileName) == false))
            {
                return _baseFilesMap._IsFileAvailable(fileName, alsoExcludedFiles);
            }

            return fileFound;
        }

        public override bool _HandleCategory(string category)
        {
            return true;
        }

        /// <summary>
        /// Only names currently visible, in this map or in a non-excluded base, are added to the
        /// set; a base-only name that is already excluded returns false because _IsFilePresent no
        /// longer sees it.
        /// </summary>
        public bool AddExcludedFile(string filename)
        {
            bool fileFoundOrAlreadyExcluded = _IsFilePresent(filename);

            if (fileFoundOrAlreadyExcluded)
            {
                if (_excludedFilesSet == null)
                {
                    _excludedFilesSet = new SerializableHashSet<string>();
                }

                _excludedFilesSet.Add(filename);
            }

            return fileFoundOrAlreadyExcluded;
        }

        /// <summary>
        /// Returns true only when the name was in the set; the set drops to null once it empties.
        /// </summary>
        public bool RestoreExcludedFile(string filename)
        {
            bool fileRestored = false;

            if (_excludedFilesSet != null)
            {
                fileRestored = _excludedFilesSet.Remove(filename);

                if(_excludedFilesSet.Count == 0)
                {
                    _excludedFilesSet = null;
                }
            }

            return fileRestored;
        }

        private bool IsFileExcluded(string fileName)
        {
            return _excludedFilesSet != null && _excludedFilesSet.Count > 0 && _excludedFilesSet.Contains(fileName);
        }

        /// <summary>
        /// Reads in the order Write produces: base fields, version, a flag, then, only when the
        /// flag is set, a nested map and this map's exclusion names. The nested map is read first
        /// because AddExcludedFile checks presence through the base chain, so names found nowhere
        /// are dropped.
        /// </summary>
        public override void Read(SafeBinaryReader reader)
        {
            base.Read(reader);

            ClientDatabaseVersion = reader.ReadInt32();

            if(reader.ReadBoolean() == true)
            {
                _baseFilesMap = CreateInstance<VersionedFilesMap>();
                _baseFilesMap.Read(reader);

                int excludedFileCount = reader.ReadInt32();

                for (int i = 0; i < excludedFileCount; ++i)
                {
                    string excludedFile = reader.ReadString();
                    AddExcludedFile(excludedFile);
                }
            }
        }

        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);

            writer.Write(ClientDatabaseVersion);
            // Tells Read whether a nested base map and exclusion list follow; exclusions are
            // written only when a base map exists.
            writer.Write(_baseFilesMap != null);

            if (_baseFilesMap != null)
            {
                _baseFilesMap.Write(writer);

                // Writes 0 for a null set so Read always finds a count after the nested map.
                int excludedFileCount = (_excludedFilesSet != null) ? _excludedFilesSet.Count : 0;
                writer.Write(excludedFileCount);

                if (_excludedFilesSet != null)
                {
                    foreach(var excludedFile in _excludedFilesSet)
                    {
                        writer.Write(excludedFile);
                    }
                }
            }
        }

        public override void OnBeforeSerialize()
        {
            base.OnBeforeSerialize();
        }

        #endregion
    }
}
