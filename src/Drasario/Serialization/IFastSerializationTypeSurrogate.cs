/*
 * Declares a plug-in that reports which types it handles, then writes or reads values of those
 * types.
 */
using System;

namespace Drasario.Serialization {
    public interface IFastSerializationTypeSurrogate {
        bool SupportsType(Type type);
        void Serialize(SerializationWriter writer, object value);
        object Deserialize(SerializationReader reader, Type type);
    }
}
