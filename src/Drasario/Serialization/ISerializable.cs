/*
 * Declares the single method an object implements to serialize itself through an ISerializer.
 */
namespace Drasario.Serialization {
    public interface ISerializable {
        void Serialize(ISerializer serializer, byte parentDataVersion = 0);
    }
}
