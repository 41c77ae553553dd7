namespace Drasario.Serialization {
    /// <summary>
    /// The project's serializer version: save data whose layout grew with it (the GCU3 vehicle's PI and engine
    /// distance) reads and writes its later fields under this version.
    /// </summary>
    public interface IDrasarioSerializable {
        public const byte SerializerVersion = 2;
    }
}
