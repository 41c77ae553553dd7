using System.IO;
using BinaryWriter = Drasario.Serialization.BinaryWriter;
using Drasario.Serialization;
using UnityEngine.Assertions;

namespace Drasario.Streaming.BigFile
{
    // Base class used to define the way the IBigFileData is saved
    // Some IBigFileData are saved alone in a shattered file while others are merged into a Monolith BigFile
    public class IBigFileDataStorageAccess : Drasario.Serialization.ISerializable
    {
        protected byte _version;

        protected IBigFileData _bigFileData;

        public IBigFileDataStorageAccess(IBigFileData bigFileData)
        {
            _bigFileData = bigFileData;
        }

        private const byte TOC_SERIALIZED_LATEST_VERSION = 0;
        public virtual byte GetTocSerializedLatestVersion()
        {
            return TOC_SERIALIZED_LATEST_VERSION;
        }

        /// <summary>
        /// Subclasses call this first so that "version" always comes before their own fields.
        /// </summary>
        public virtual void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            _version = GetTocSerializedLatestVersion();
            serializer.Serialize(ref _version, "version");
        }

        // Writing
        public virtual BinaryWriter StartWriteAccess()
        {
            return null;
        }

        public virtual void StopWriteAccess()
        {
        }


        // Reading
        public virtual BinaryReader StartReadAccess()
        {
            return null;
        }

        public virtual long GetDataSize()
        {
            return 0;
        }

        public virtual void StopReadAccess()
        {
        }
    }
}
