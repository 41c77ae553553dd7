using System;

namespace Drasario.Serialization
{
    /// <summary>
    /// Marks a non-public field for the Dtd serializer; public fields are serialized without it.
    /// Marker attribute with no members; only its presence matters.
    /// </summary>
    public class DtdSerializeField : Attribute
    {
    }

    /// <summary>
    /// Keeps a serialized field out of reading only: it is still written.
    /// </summary>
    public class DtdDontRead : Attribute
    {
    }

    /// <summary>
    /// Keeps a serialized field out of writing only: it is still read from older data.
    /// </summary>
    public class DtdDontWrite : Attribute
    {
    }
}
