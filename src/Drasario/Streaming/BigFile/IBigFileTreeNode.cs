/*
 * Base class for nodes in a big file's tree. A node holds its owning big file and a serialized
 * version byte. Serialize writes the latest version, which subclasses raise by overriding it.
 * Unload clears the owner reference and SetOwner replaces it.
 */
namespace Drasario.Streaming.BigFile
{
    public abstract class IBigFileTreeNode : Drasario.Serialization.ISerializable
    {
        protected byte _version;

        protected BigFile _owner;

        public BigFile Owner { get { return _owner; } }

        public IBigFileTreeNode(BigFile owner)
        {
            _owner = owner;
        }

        public virtual void Unload()
        {
            _owner = null;
        }

        private const byte TOC_SERIALIZED_LATEST_VERSION = 0;
        public virtual byte GetTocSerializedLatestVersion()
        {
            return TOC_SERIALIZED_LATEST_VERSION;
        }

        public virtual void Serialize(Drasario.Serialization.ISerializer serializer, byte parentDataVersion = 0)
        {
            // Set before the call so that reading replaces it with the stored version.
            _version = GetTocSerializedLatestVersion();
            serializer.Serialize(ref _version, "version");
        }

        public virtual void SetOwner(BigFile owner)
        {
            _owner = owner;
        }
    }
}
