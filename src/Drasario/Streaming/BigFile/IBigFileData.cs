/*
 * Base data record for a node in the big file tree. It serializes a version, the source-file
 * timestamps and a source hash, then the storage access object that says where the node's bytes
 * live. When reading, the stored access type name decides whether a shattered or a monolithic
 * access object is built and filled; when writing, the object's runtime type decides the key. The
 * read helpers forward to that access object and return null or 0 when the node has no data file.
 * Monolithic data shares one FileHandle per big file, and the async read buffer is checked and
 * released through IsLoadingComplete and EndLoading.
 */
using Drasario.Common;
using Drasario.Serialization;

using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace Drasario.Streaming.BigFile
{
    public class IBigFileData : Drasario.Serialization.ISerializable
    {
        protected byte _version;
        protected IBigFileTreeNode _owner;
        protected List<DateTime> _sourceFilesTimeStamp;
        protected Hash128 _sourceDataHash;
        protected IBigFileDataStorageAccess _bigFileDataStorageAccess;
        protected AsyncReadCommandBuffer _readCmdBuffer;

        public IBigFileTreeNode Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        public IBigFileData(IBigFileTreeNode owner)
        {
            // Seeding one DateTime.MinValue entry lets the single-source branch of Serialize use
            // index 0 without checking the count.
            _sourceFilesTimeStamp = new List<DateTime>() { DateTime.MinValue };
            _owner = owner;
        }

        public bool HasDataFile()
        {
            return _bigFileDataStorageAccess != null;
        }

        /// <summary>
        /// Version 1 adds the SrcTime and SrcHash fields.
        /// </summary>
        private const byte TOC_SERIALIZED_LATEST_VERSION = 1;
        public virtual byte GetTocSerializedLatestVersion()
        {
            return TOC_SERIALIZED_LATEST_VERSION;
        }

        public virtual void Unload()
        {
            _owner = null;
            _bigFileDataStorageAccess = null;
        }

        public virtual void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The field is set to the latest version before the call; when reading, the stored
            // value replaces it and decides whether the version 1 fields are read.
            _version = GetTocSerializedLatestVersion();
            serializer.Serialize(ref _version, "version");

            {
                if (_version >= 1)
                {
                    if (this.HasMultipleSourceFiles())
                    {
                        // The same code serves both writing and reading. Timestamps are packed as
                        // DateTime.ToBinary longs, and the serializer either writes them or
                        // replaces the array. The list's count is then brought to the array's
                        // length, and the loop overwrites every entry. For example, reading 3
                        // values into a 1-entry list ends with 3 timestamps.
                        var longValues = new long[this._sourceFilesTimeStamp.Count];
                        for (var i = 0; i < this._sourceFilesTimeStamp.Count; i++)
                        {
                            longValues[i] = this._sourceFilesTimeStamp[i].ToBinary();
                        }
                        serializer.Serialize(ref longValues, "SrcTime");

                        if (_sourceFilesTimeStamp.Count != longValues.Length)
                        {
                            DtdTools.Resize(_sourceFilesTimeStamp, longValues.Length, DateTime.MinValue);
                        }
                        
                        for (var i = 0; i < longValues.Length; i++)
                        {
                            _sourceFilesTimeStamp[i] = DateTime.FromBinary(longValues[i]);
                        }
                    }
                    else
                    {
                        // Single-source objects store one long under the same SrcTime key instead
                        // of an array.
                        var longValue = _sourceFilesTimeStamp[0].ToBinary();
                        serializer.Serialize(ref longValue, "SrcTime");
                        _sourceFilesTimeStamp[0] = DateTime.FromBinary(longValue);
                    }

                    {
                        // The hash goes through its string form in both directions; on write,
                        // Parse rebuilds the value that was just formatted.
                        var value = _sourceDataHash.ToString();
                        serializer.Serialize(ref value, "SrcHash");
                        _sourceDataHash = Hash128.Parse(value);
                    }
                }
            }

            if (serializer.IsReading())
            {
                // Starts null so the serializer fills it with the stored name.
                string dataAccessType = null;
                serializer.Serialize(ref dataAccessType, "DataStorageAccessType");
                // These nameof strings must match the GetType().Name values written by the write
                // branch.
                if (dataAccessType == nameof(BigFileShatteredAccess))
                {
                    // A new access object is created with this record as its owner before its own
                    // fields are read into it.
                    _bigFileDataStorageAccess = new BigFileShatteredAccess(this);
                    serializer.SerializeObject(ref _bigFileDataStorageAccess, "ShatteredDataAccess");
                }
                else if (dataAccessType == nameof(BigFileMonolithicAccess))
                {
                    _bigFileDataStorageAccess = new BigFileMonolithicAccess(this);
                    serializer.SerializeObject(ref _bigFileDataStorageAccess, "MonolithicDataAccess");
                }
                else if (dataAccessType != "NoFile")
                {
                    // A name other than the two access types and "NoFile" is logged, and no access
                    // object is built.
                    IDrasarioLogger.LogError<StreamingTags.BigFileTags>(nameof(BigFile), "Unsupported data access type");
                }
            }
            else
            {
                if (_bigFileDataStorageAccess != null)
                {
                    // Writes the runtime class name, which is what the read branch compares
                    // against.
                    string dataAccessType = _bigFileDataStorageAccess.GetType().Name;
                    serializer.Serialize(ref dataAccessType, "DataStorageAccessType");
                    if (_bigFileDataStorageAccess.GetType() == typeof(BigFileShatteredAccess))
                    {
                        serializer.SerializeObject(ref _bigFileDataStorageAccess, "ShatteredDataAccess");
                    }
                    else if (_bigFileDataStorageAccess.GetType() == typeof(BigFileMonolithicAccess))
                    {
                        serializer.SerializeObject(ref _bigFileDataStorageAccess, "MonolithicDataAccess");
                    }
                    else
                    {
                        // Any type that is not exactly one of the two access classes ends up here
                        // after its type name has already been written.
                        IDrasarioLogger.LogError<StreamingTags.BigFileTags>(nameof(BigFile), "Unsupported data access type");
                    }
                }
                else
                {
                    // Objects without a data file write the "NoFile" marker, so reading them
                    // builds no access object.
                    var dataAccessType = "NoFile";
                    serializer.Serialize(ref dataAccessType, "DataStorageAccessType");
                }
            }
        }

        /// <summary>
        /// Pins the struct field so its address can be passed to the static buffer functions. An
        /// invalid buffer counts as complete, so having no pending read means loading is done.
        /// </summary>
        protected unsafe bool IsLoadingComplete()
        {
            fixed (AsyncReadCommandBuffer* bufferPtr = &_readCmdBuffer)
            {
                if (AsyncReadCommandBuffer.IsValid(bufferPtr))
                {
                    return AsyncReadCommandBuffer.IsComplete(bufferPtr);
                }
                return true;
            }
        }

        /// <summary>
        /// Cancels a read that is still running, then clears and disposes the buffer; an invalid
        /// buffer is left untouched.
        /// </summary>
        protected unsafe void EndLoading()
        {
            fixed (AsyncReadCommandBuffer* bufferPtr = &_readCmdBuffer)
            {
                if (AsyncReadCommandBuffer.IsValid(bufferPtr))
                {
                    if (!AsyncReadCommandBuffer.IsComplete(bufferPtr))
                        AsyncReadCommandBuffer.Cancel(bufferPtr);

                    AsyncReadCommandBuffer.Clear(bufferPtr);
                    AsyncReadCommandBuffer.Dispose(bufferPtr);
                }
            }
        }


        /// <summary>
        /// Only monolithic data gets a handle. The first call for a big file creates a handle for
        /// the shared .bgf path and caches it on the big file, so every node of that file receives
        /// the same instance. Shattered access and records with no data file return null.
        /// </summary>
        public FileHandle GetFileHandle()
        {
            if (_bigFileDataStorageAccess == null) return null;

            var bigFile = this.Owner.Owner;
            if (_bigFileDataStorageAccess.GetType() == typeof(BigFileMonolithicAccess))
            {
                if (bigFile.RuntimeFileHandle == null)
                {
                    var filePath = bigFile.BigFileMonolithicRootDir + "/" + bigFile.Name + ".bgf";
                    bigFile.RuntimeFileHandle = new FileHandle(filePath);
                }
                return bigFile.RuntimeFileHandle;
            }
            return null;
        }

        /// <summary>
        /// Subclasses return true to store an array of timestamps instead of a single one.
        /// </summary>
        protected virtual bool HasMultipleSourceFiles()
        {
            return false;
        }
        
        /// <summary>
        /// This helper and the two below forward to the storage access object; without one they
        /// return null, return 0, or do nothing.
        /// </summary>
        protected BinaryReader BigFileStartReadAccess()
        {
            if (_bigFileDataStorageAccess != null)
            {
                return _bigFileDataStorageAccess.StartReadAccess();
            }
            return null;
        }

        protected long BigFileGetDataSize()
        {
            if (_bigFileDataStorageAccess != null)
            {
                return _bigFileDataStorageAccess.GetDataSize();
            }
            return 0;
        }

        protected void BigFileStopReadAccess()
        {
            _bigFileDataStorageAccess?.StopReadAccess();
        }
    }
}
