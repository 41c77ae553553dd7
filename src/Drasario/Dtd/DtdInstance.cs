/*
 * Keeps an arbitrary object alive through Unity serialization by writing it with a
 * UnityDtdSerializer into a zlib-compressed byte buffer plus a list of referenced Unity objects.
 * OnBeforeSerialize fills _buffer from the live object. OnAfterDeserialize reads it back using the
 * stored version and build flag, then drops the buffer and object list. Objects that implement
 * IDtdVersionable are notified before a write and after a read, with the stored version.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Dtd
{
    [Serializable]
    public class DtdInstance : ISerializationCallbackReceiver, IBuildable
    {
        /// <summary>
        /// Serialize stamps this value into _version, and IDtdVersionable objects receive the
        /// stored value after loading.
        /// </summary>
        public const int CURRENT_VERSION = 3;

        /// <summary>
        /// Selects build mode for the reader created in OnAfterDeserialize.
        /// </summary>
        [SerializeField] bool _isBuild                  = false;

        [SerializeField] int  _version                  = CURRENT_VERSION;
        /// <summary>
        /// Holds the serialized bytes from OnBeforeSerialize until OnAfterDeserialize reads them
        /// and sets the field to null.
        /// </summary>
        [SerializeField] byte[] _buffer                 = new byte[0];
        [SerializeField] bool _compressed               = false;
        [SerializeField] bool _disableReadCallBacks     = false;
        [SerializeField] bool _disableWriteCallBacks    = false;

        /// <summary>
        /// FormerlySerializedAs lets Unity load data that was saved under the field name
        /// "_unityObjects".
        /// </summary>
        [SerializeField,FormerlySerializedAs("_unityObjects")]
        List<UnityEngine.Object> _objects                   = new List<UnityEngine.Object>();
        [SerializeField]
        string _buildGuid                                   = string.Empty;

        /// <summary>
        /// Not serialized by Unity; it survives only through _buffer.
        /// </summary>
        object _instance;
        bool _compressInEditor = true;

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor on instanceType and
        /// throws otherwise.
        /// </summary>
        public DtdInstance(Type instanceType)
        {
            _instance = Activator.CreateInstance(instanceType);
        }

        public object Instance
        {
            get
            {
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        public bool Compressed
        {
            get { return _compressed; }
            set { _compressed = value; }
        }

        public bool CompressInEditor
        {
            get { return _compressInEditor; }
            set { _compressInEditor = value; }
        }

        public string BuildGuid
        {
            get
            {
                return _buildGuid;
            }
            set
            {
                _buildGuid = value;
            }
        }

        public IEnumerable<UnityEngine.Object> Objects
        {
            get { return _objects; }
        }

        public int Version
        {
            get
            {
                return _version;
            }
        }

        /// <summary>
        /// After Unity loads the fields, _version holds the version stamped when the buffer was
        /// written, so the reader matches that buffer.
        /// </summary>
        private UnityDtdSerializer CreateSerializer(bool buildMode = false)
        {
            return new UnityDtdSerializer(buildMode, version: _version);
        }

        public static bool BuildPostProcessing
        {
            get { return false; }
        }

        //==================================================================================
        /// <summary>
        /// Serializes the script into a byte[]
        /// </summary>
        /// <param name="writer">The serializer to write with.</param>
        /// <param name="unityObjects">The referenced Unity objects.</param>
        public byte[] Serialize(UnityDtdSerializer writer, List<UnityEngine.Object> unityObjects)
        {
            // OnBeforeSerialize and OnAfterDeserialize both pass _objects here, so the reader
            // works with the same list the writer used.
            writer.UnityObjects = unityObjects;
            byte[] buffer = writer.Serialize(_instance);

            _version = CURRENT_VERSION;

            // The flag is forced on before the check, so every buffer from this method is
            // compressed, and the saved flag tells Deserialize to uncompress.
            _compressed = true;
            if (_compressed) { buffer = Zlib.ZlibStream.CompressBuffer(buffer); }
            return buffer;
        }

        public void ClearObjects()
        {
            _objects.Clear();
        }

        public void Deserialize(byte[] buffer, UnityDtdSerializer reader, List<UnityEngine.Object> unityObjects)
        {
            // An empty buffer leaves _instance as it is, for example the default object built by
            // the constructor; a null buffer would throw, which is why OnAfterDeserialize checks
            // for null first.
            if (buffer.Length != 0)
            {
                reader.UnityObjects = unityObjects;

                if (_compressed)
                {
                    byte[] tempBuffer;
                    tempBuffer = Zlib.ZlibStream.UncompressBuffer(buffer);
                    // The reader fills the existing object by ref and may replace it.
                    reader.Deserialize(tempBuffer, ref _instance);
                }
                else
                {
                    reader.Deserialize(buffer, ref _instance);
                }
            }
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            if(_disableWriteCallBacks) { return; }
            if (_disableWriteCallBacks) { return; }
            // Lets the object prepare its state before it is written.
            IDtdVersionable versionableObject = _instance as IDtdVersionable;
            if (versionableObject != null)
            {
                versionableObject.OnBeforeSerialize();
            }
            // Writes always use a non-build serializer at CURRENT_VERSION, unlike the read path,
            // which uses the stored _version and _isBuild.
            _buffer = Serialize(
                new UnityDtdSerializer(buildMode: false, version: CURRENT_VERSION),
                _objects);
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // When reads are disabled, both loading and the versionable callback are skipped.
            if(_disableReadCallBacks) { return; }
            if (_buffer != null)
            {
                Deserialize(_buffer, CreateSerializer(_isBuild), _objects);
                // After this, the next OnBeforeSerialize rebuilds the buffer from the live object,
                // writing with the now-empty _objects list.
                _buffer = null;
                _objects.Clear();
            }
            // Runs even when no buffer was read, passing the stored version.
            IDtdVersionable versionableObject = _instance as IDtdVersionable;
            if(versionableObject != null)
            {
                versionableObject.OnAfterDeserialize(_version);
            }
        }
    }
}
