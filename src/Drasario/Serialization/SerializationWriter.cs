using System;
using System.Collections.Generic;
using System.IO;

namespace Drasario.Serialization
{
    /// <summary>
    /// Binary writer of the fast serialization format. Its header is empty (HeaderSize 0): the game's
    /// fixed-size messages hold their content only (Message: one byte for its type), and readers
    /// read messages and files alike, so the content starts the stream. Values that go through WriteObject
    /// carry a type token, and types that are not built in are written by the first surrogate of
    /// TypeSurrogates that supports them.
    /// </summary>
    public class SerializationWriter : BinaryWriter
    {
        public const int HeaderSize = 0;

        /// <summary>
        /// Shared by writers and readers: a surrogate must be added before the first object of its
        /// types is written or read.
        /// </summary>
        public static readonly List<IFastSerializationTypeSurrogate> TypeSurrogates = new List<IFastSerializationTypeSurrogate>();

        public SerializationWriter(int capacity) : this(new MemoryStream(capacity), true, capacity)
        {
        }

        /// <summary>
        /// Writes into the given buffer, which cannot grow.
        /// </summary>
        public SerializationWriter(byte[] buffer) : this(new MemoryStream(buffer, 0, buffer.Length, true, true), true, buffer.Length)
        {
        }

        /// <summary>
        /// capacity is the size the caller gave the stream; the header being empty, allowUpdateHeader
        /// has nothing to update.
        /// </summary>
        public SerializationWriter(Stream stream, bool allowUpdateHeader, int capacity) : base(stream)
        {
            SeekAfterHeader();
        }

        /// <summary>
        /// Moves to the first content byte, so what is written next replaces earlier content.
        /// </summary>
        public void SeekAfterHeader()
        {
            OutStream.Position = HeaderSize;
        }

        /// <summary>
        /// Header and content written so far, up to the current position.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] result = new byte[UpdateHeader()];
            ContentToArray(result);
            return result;
        }

        /// <summary>
        /// Copies header and content into buffer and returns their byte count.
        /// </summary>
        public int ContentToArray(byte[] buffer)
        {
            int size = UpdateHeader();
            long position = OutStream.Position;
            OutStream.Position = 0;
            int read = 0;
            while (read < size)
            {
                read += OutStream.Read(buffer, read, size - read);
            }
            OutStream.Position = position;
            return size;
        }

        /// <summary>
        /// Raw bytes with no length before them: the reader must know how many to read.
        /// </summary>
        public void WriteReadOnlySpan(ReadOnlySpan<byte> value)
        {
            Write(value);
        }

        /// <summary>
        /// Writes a type token, then the value: null, the primitive types and string are built in,
        /// any other type is written by the first surrogate that supports it, after its full type name.
        /// </summary>
        public void WriteObject(object value)
        {
            if (value == null)
            {
                Write((byte)ObjectToken.Null);
                return;
            }
            switch (value)
            {
                case bool v: Write((byte)ObjectToken.Boolean); Write(v); return;
                case byte v: Write((byte)ObjectToken.Byte); Write(v); return;
                case sbyte v: Write((byte)ObjectToken.SByte); Write(v); return;
                case short v: Write((byte)ObjectToken.Int16); Write(v); return;
                case ushort v: Write((byte)ObjectToken.UInt16); Write(v); return;
                case int v: Write((byte)ObjectToken.Int32); Write(v); return;
                case uint v: Write((byte)ObjectToken.UInt32); Write(v); return;
                case long v: Write((byte)ObjectToken.Int64); Write(v); return;
                case ulong v: Write((byte)ObjectToken.UInt64); Write(v); return;
                case float v: Write((byte)ObjectToken.Single); Write(v); return;
                case double v: Write((byte)ObjectToken.Double); Write(v); return;
                case decimal v: Write((byte)ObjectToken.Decimal); Write(v); return;
                case char v: Write((byte)ObjectToken.Char); Write(v); return;
                case string v: Write((byte)ObjectToken.String); Write(v); return;
            }

            Type type = value.GetType();
            IFastSerializationTypeSurrogate surrogate = FindSurrogate(type);
            if (surrogate == null)
            {
                throw new NotSupportedException("No serialization surrogate for type " + type.AssemblyQualifiedName);
            }
            Write((byte)ObjectToken.Surrogate);
            Write(type.FullName);
            surrogate.Serialize(this, value);
        }

        internal static IFastSerializationTypeSurrogate FindSurrogate(Type type)
        {
            for (int i = 0; i < TypeSurrogates.Count; i++)
            {
                if (TypeSurrogates[i].SupportsType(type))
                {
                    return TypeSurrogates[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Flushes and returns header plus content size.
        /// </summary>
        private int UpdateHeader()
        {
            Flush();
            return (int)OutStream.Position;
        }
    }

    /// <summary>
    /// The type token written before each value of WriteObject.
    /// </summary>
    internal enum ObjectToken : byte
    {
        Null, Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Single, Double, Decimal, Char, String, Surrogate
    }
}
