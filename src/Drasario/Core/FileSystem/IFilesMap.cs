/*
 * Keeps a ScriptableObject map from file name to MetaFile records (name, unique id, version, dirty
 * status, category) and stores it on disk in a compact binary form. LoadFromPersistentData reads
 * the bytes, creates an instance of the requested subclass and calls Read, which sends every
 * record through TryRegisterFile. SaveToPersistentData calls Write and saves the resulting bytes.
 * Write and Read must keep the same field order. Methods that change a record call SetDirty
 * afterwards. The list queries filter by dirty status and category, and most of them treat the
 * category "None" as matching every category.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Drasario.Common;
using Drasario.Serialization;
using BinaryWriter = Drasario.Serialization.BinaryWriter;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Serialization;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.FileSystem
{
    // It is used to retained updated metafile inside this asset
    [Serializable]
    public abstract class IFilesMap : ScriptableObject, ISerializationCallbackReceiver
    {
        [SerializeField, Obsolete("This has been replaced by _filesDictionary")] protected List<MetaFile> _files = new List<MetaFile>();
        [SerializeField] protected FilesDictionary _filesDictionary = new FilesDictionary();

        /// <summary>
        /// Returns null when ReadBytesFromDisk gives no data; otherwise returns a new instance of T
        /// filled by Read.
        /// </summary>
        public static T LoadFromPersistentData<T>(string filePath) where T : IFilesMap
        {
            byte[] data = FileUtils.ReadBytesFromDisk(filePath);

            if (data != null)
            {
                var filesMap = (IFilesMap)CreateInstance<T>();
                var safeBinReader = new SafeBinaryReader(new MemoryStream(data));
                // Read registers records into the fresh instance, so the result holds exactly what
                // the stream described.
                filesMap.Read(safeBinReader);
                return filesMap as T;
            }

            return null;
        }

        public static void SaveToPersistentData(string filePath, IFilesMap filesMap)
        {
            // The map is written into memory first so that the file is saved with a single
            // SaveBytesToDisk call.
            var endStreamWriter = new MemoryStream();
            var endWriter = new BinaryWriter(endStreamWriter);

            filesMap.Write(endWriter);

            FileUtils.SaveBytesToDisk(filePath, endStreamWriter.ToArray());
        }

        public virtual void Write(BinaryWriter binWriter)
        {
            // Layout is an Int32 record count followed by name, unique id, version, one status
            // byte and category for each record; Read expects this exact order.
            binWriter.Write(_filesDictionary.Count);

            foreach (MetaFile metaFile in _filesDictionary.Values)
            {
                binWriter.Write(metaFile.Name);
                binWriter.Write(metaFile.UniqueId);
                binWriter.Write(metaFile.Version);
                // The dirty status is stored as a single byte, so its enum values must fit in 0 to
                // 255.
                binWriter.Write((byte) metaFile.Dirty);
                binWriter.Write(metaFile.Category);
            }
        }

        public virtual void Read(SafeBinaryReader reader)
        {
            // Fields are read in the same order Write used; each record then goes through
            // TryRegisterFile, so a name that repeats in the stream updates the record read
            // earlier.
            int filesCount = reader.ReadInt32();

            for (int i = 0; i < filesCount; i++)
            {
                var name = reader.ReadString("");
                var uniqueId = reader.ReadInt32();
                var version = reader.ReadString("");
                var dirty = (IFileDirtyStatus) reader.ReadByte((byte) 0);
                var category = reader.ReadString("None");

                TryRegisterFile(name, uniqueId, version, category, dirty);
            }
        }

        // create a new MetaFile structure out of the given information if file is not known
        // update the file version if file is already known
        public bool TryRegisterFile(string name, int uniqueId, string version, string category, IFileDirtyStatus dirty = IFileDirtyStatus.Clean)
        {
            // Category is not checked here; only name and version must be non-empty. When the name
            // is already known, the call is passed to TryUpdateFile, which returns true because
            // the name is present. Example: registering "a" at version "2" when "a" is stored at
            // "1" updates the version and returns true.
            if(string.IsNullOrEmpty(name) == false && string.IsNullOrEmpty(version) == false)
            {
                bool isFilePresent = _IsFilePresent(name);

                if (isFilePresent == false)
                {
                    RegisterFile(name, uniqueId, version, category, dirty);
                    return true;
                }
                else
                {
                    GetDirtyStatus(name);
                    return TryUpdateFile(name, uniqueId, version, category, dirty);
                }
            }

            Logger.LogError(this.GetType().Name, "You cannot register a versioned file with empty name, version or path!");
            return false;
        }

        /// <summary>
        /// Builds a fresh record that is never Protected and keys it by name; TryRegisterFile
        /// checks that the name is absent before calling this.
        /// </summary>
        protected void RegisterFile(string name, int uniqueId, string version, string category, IFileDirtyStatus dirty)
        {
            var newMf = new MetaFile();
            newMf.Name = name;
            newMf.Version = version;
            newMf.UniqueId = uniqueId;
            newMf.Dirty = dirty;
            newMf.Category = category;
            newMf.Protected = false;
            _filesDictionary.Add(newMf.Name, newMf);
            SetDirty();
        }

        public bool TryUpdateFile(string name, int uniqueId, string version, string category, IFileDirtyStatus dirty)
        {
            if (_IsFilePresent(name))
            {
                var metaFile = GetFile(name);

                // Fields are written and CheckedForUpload is cleared only when at least one of the
                // four values differs; an unchanged call still returns true.
                if (metaFile.UniqueId != uniqueId || metaFile.Version != version || metaFile.Category != category || metaFile.Dirty != dirty)
                {
                    metaFile.UniqueId = uniqueId;
                    metaFile.Version = version;
                    metaFile.Category = category;
                    metaFile.Dirty = dirty;
                    metaFile.CheckedForUpload = false;
                    SetDirty();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false when the name is unknown and true after removing it.
        /// </summary>
        public bool TryRemove(string fileName)
        {
            if (_IsFilePresent(fileName) == false)
            {
                return false;
            }

            _filesDictionary.Remove(fileName);
            SetDirty();
            return true;
        }

        public void SetDirty()
        {
        }

        public void SaveAsset()
        {
        }

        public virtual void Clear(bool deleteFiles = false)
        {
            // Only the in-memory records are removed here.
            _filesDictionary.Clear();
            SetDirty();
        }

        /// <summary>
        /// Unlike the other category queries, this one matches the category exactly with no "None"
        /// wildcard, and it leaves out records marked Deleted.
        /// </summary>
        public virtual List<string> GetFilesNameFromCategory(string filesCategory)
        {
            var namesList = new List<string>();

            foreach (MetaFile metaFile in _filesDictionary.Values)
            {
                if (metaFile.Category == filesCategory)
                {
                    if (metaFile.Dirty == IFileDirtyStatus.Deleted)
                    {
                    }
                    else
                    {
                        namesList.Add(metaFile.Name);
                    }
                }
            }

            return namesList;
        }

        public virtual List<MetaFile> GetDirtyFiles(string filesCategory = "None")
        {
            var fileList = new List<MetaFile>();

            // Iterates over a ToList snapshot of the dictionary; only records with status Dirty
            // are returned, in every category when filesCategory is "None".
            foreach (var pair in _filesDictionary.ToList())
            {
                var mf = pair.Value;

                if (mf.Dirty == IFileDirtyStatus.Dirty)
                {
                    if (mf.Category == filesCategory || filesCategory == "None")
                    {
                        fileList.Add(mf);
                    }
                }
            }

            return fileList;
        }

        public virtual List<MetaFile> GetNotDeletedFiles(string filesCategory = "None")
        {
            var files = new List<MetaFile>();

            // Returns records whose status is anything but Deleted, filtered by category in the
            // same way as GetDirtyFiles.
            foreach (var pair in _filesDictionary.ToList())
            {
                var mf = pair.Value;

                if (mf.Dirty != IFileDirtyStatus.Deleted)
                {
                    if (mf.Category == filesCategory || filesCategory == "None")
                    {
                        files.Add(mf);
                    }
                }
            }

            return files;
        }

        public virtual List<MetaFile> GetDeletedFiles(string filesCategory = "None")
        {
            var files = new List<MetaFile>();

            // Returns only records marked Deleted, with the same category rule.
            foreach (var pair in _filesDictionary.ToList())
            {
                var mf = pair.Value;

                if (mf.Dirty == IFileDirtyStatus.Deleted)
                {
                    if (mf.Category == filesCategory || filesCategory == "None")
                    {
                        files.Add(mf);
                    }
                }
            }

            return files;
        }

        public ReadOnlyCollection<MetaFile> GetFiles()
        {
            //Alloc Forced only one time here
            var internalMetaFiles = new List<MetaFile>();
            // FillWithFiles is virtual, so a subclass can add more records; the caller gets a
            // read-only view of a new list.
            FillWithFiles(ref internalMetaFiles);
            return internalMetaFiles.AsReadOnly();
        }

        /// <summary>
        /// The base version copies every record of the dictionary into the given list.
        /// </summary>
        protected virtual void FillWithFiles(ref List<MetaFile> internalMetaFiles)
        {
            internalMetaFiles.AddRange(_filesDictionary.Values);
        }

        //Use with caution
        public virtual MetaFile GetFile(string fileName)
        {
            // Returns null for an unknown name. Otherwise it returns the stored instance itself,
            // so changing its fields directly changes the map without a SetDirty call.
            MetaFile metaFile = null;
            _filesDictionary.TryGetValue(fileName, out metaFile);
            return metaFile;
        }

        public virtual bool _IsFilePresent(string fileName)
        {
            return _filesDictionary.ContainsKey(fileName);
        }

        /// <summary>
        /// In the base class, available means the same as present; subclasses may override it.
        /// </summary>
        public virtual bool _IsFileAvailable(string fileName)
        {
            return _IsFilePresent(fileName);
        }

        /// <summary>
        /// The base class handles no category.
        /// </summary>
        public virtual bool _HandleCategory(string category)
        {
            return false;
        }

        public virtual void CloneFrom(IFilesMap sourceFilesMap)
        {
            // The target is emptied first, then each source record is copied into a new MetaFile,
            // so the two maps do not share record instances.
            Clear(false);

            foreach (var metaFile in sourceFilesMap._filesDictionary.Values)
            {
                MetaFile newMetaFile = new MetaFile();
                newMetaFile.CopyFrom(metaFile);
                _filesDictionary.Add(newMetaFile.Name, newMetaFile);
            }
        }

        /// <summary>
        /// The base map is neither volatile nor versioned; LocalFileManager uses these flags to
        /// choose between creating, loading and saving paths.
        /// </summary>
        public virtual bool IsVolatile()
        {
            return false;
        }

        public virtual bool IsVersioned()
        {
            return false;
        }

        /// <summary>
        /// An unknown name gives version "0" rather than null.
        /// </summary>
        public string GetVersion(string fileName)
        {
            var mf = GetFile(fileName);

            if (mf != null)
            {
                return mf.Version;
            }

            //By default
            return "0";
        }

        public void UpdateVersion(string fileName, string newFileVersion)
        {
            var mf = GetFile(fileName);

            // SetDirty is called only when the version actually changes.
            if (mf != null && (mf.Version != newFileVersion))
            {
                mf.Version = newFileVersion;
                SetDirty();
            }
        }

        public void _SetDirtyStatus(string fileName, IFileDirtyStatus newDirtyStatus)
        {
            MetaFile mf = GetFile(fileName);

            if (mf != null)
            {
                mf.Dirty = newDirtyStatus;

                // Setting a record to Dirty marks it CheckedForUpload, while TryUpdateFile clears
                // that flag whenever it changes a record.
                if (mf.Dirty == IFileDirtyStatus.Dirty)
                {
                    mf.CheckedForUpload = true;
                }

                SetDirty();
            }
        }

        public IFileDirtyStatus GetDirtyStatus(string fileName)
        {
            var mf = GetFile(fileName);

            if (mf != null)
            {
                return mf.Dirty;
            }

            //Volontary select the first dirty value : Deleted so that if itÄs not register we will not try to load it
            return IFileDirtyStatus.Deleted;
        }

        //Use this method to change category
        public void UpdateCategory(string fileName, string fileCategory)
        {
            var mf = GetFile(fileName);

            if (mf != null && (mf.Category != fileCategory))
            {
                mf.Category = fileCategory;
                SetDirty();
            }
        }

        /// <summary>
        /// An unknown name gives unique id 0.
        /// </summary>
        public int GetUniqueId(string fileName)
        {
            var mf = GetFile(fileName);

            if (mf != null)
            {
                return mf.UniqueId;
            }
            //By default
            return 0;
        }

        public void UpdateUniqueId(string fileName, int uniqueID)
        {
            var mf = GetFile(fileName);

            if (mf != null && (mf.UniqueId != uniqueID))
            {
                mf.UniqueId = uniqueID;
                SetDirty();
            }
        }

        /// <summary>
        /// Empty serialization hooks that subclasses may override.
        /// </summary>
        public virtual void OnAfterDeserialize()
        {
        }

        public virtual void OnBeforeSerialize()
        {
        }
    }
}
