using Drasario.Serialization;

namespace Drasario.Common.Record
{
    /// <summary>
    /// A record that is saved and loaded through a serializer, and whose content can be deleted.
    /// </summary>
    public interface IRecord : ISerializable, IDeletable
    {
    }
}
