/*
 * Label/value pair of strings whose Serialize writes the value under the label; the value is
 * optional in the constructor.
 */
using Drasario.Serialization;

namespace Drasario.GCU3.BiomeLibraries
{
public struct SerializableStructure : ISerializable
{
    private string _value;
    private string _label;
    public SerializableStructure(string label, string value = "")
    {
        _label = label;
        _value = value;
    }

    public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
    {
        serializer.Serialize(ref _value, _label);
    }
}
}
