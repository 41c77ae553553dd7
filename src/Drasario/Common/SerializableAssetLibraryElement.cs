/*
 * Serializable asset element that copies its data from a SerializableLibraryElement.
 */
namespace Drasario.Common
{
    public interface SerializableAssetLibraryElement : Serialization.ISerializable
    {
        void CopyData(SerializableLibraryElement item);
    }
}
