using System.Runtime.CompilerServices;

namespace Drasario.Common
{
    /// <summary>
    /// Mean of serialization and prevent rendundant libraries
    /// </summary>
    public interface ISerializableLibraryElement : Serialization.ISerializable
    {
        /// <summary>
        /// return the unique hash to be used in the factory
        /// </summary>
        Engine3UniqueId UniqueId { get;}

        /// <summary>
        /// return the Name, not to be confused with the title
        /// </summary>
        string Name { get; }
    }
}
