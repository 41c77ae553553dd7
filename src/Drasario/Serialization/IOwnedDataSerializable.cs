/*
 * Declares methods for writing and reading an object's own data with a caller-supplied context.
 */
namespace Drasario.Serialization {

    public interface IOwnedDataSerializable {
        void SerializeOwnedData(SerializationWriter writer, object context);
        void DeserializeOwnedData(SerializationReader reader, object context);
    }

}
