using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Drasario.Serialization
{
    /// <summary>
    /// Reads what SerializationWriter wrote: it starts after the header, and ReadObject reads the
    /// type token that WriteObject put before each value.
    /// </summary>
    public class SerializationReader : BinaryReader
    {
        private readonly byte[] _buffer;

        /// <summary>
        /// Reads from data itself, not from a copy, starting after the header.
        /// </summary>
        public SerializationReader(byte[] data) : base(new MemoryStream(data, 0, data.Length, false, true))
        {
            _buffer = data;
            SeekAfterHeader();
        }

        /// <summary>
        /// Position of the next byte, counted from the end of the header.
        /// </summary>
        public int PositionFromHeader
        {
            get { return (int)BaseStream.Position - SerializationWriter.HeaderSize; }
        }

        public void SeekAfterHeader()
        {
            BaseStream.Position = SerializationWriter.HeaderSize;
        }

        /// <summary>
        /// Copies the first count bytes of data into the reader's own buffer and moves to its
        /// start.
        /// </summary>
        public void Initialize(byte[] data, int count)
        {
            Buffer.BlockCopy(data, 0, _buffer, 0, count);
            BaseStream.Position = 0;
        }

        public object ReadObject()
        {
            switch ((ObjectToken)ReadByte())
            {
                case ObjectToken.Null: return null;
                case ObjectToken.Boolean: return ReadBoolean();
                case ObjectToken.Byte: return ReadByte();
                case ObjectToken.SByte: return ReadSByte();
                case ObjectToken.Int16: return ReadInt16();
                case ObjectToken.UInt16: return ReadUInt16();
                case ObjectToken.Int32: return ReadInt32();
                case ObjectToken.UInt32: return ReadUInt32();
                case ObjectToken.Int64: return ReadInt64();
                case ObjectToken.UInt64: return ReadUInt64();
                case ObjectToken.Single: return ReadSingle();
                case ObjectToken.Double: return ReadDouble();
                case ObjectToken.Decimal: return ReadDecimal();
                case ObjectToken.Char: return ReadChar();
                case ObjectToken.String: return ReadString();
                case ObjectToken.Surrogate:
                    Type type = FindType(ReadString());
                    IFastSerializationTypeSurrogate surrogate = type == null ? null : SerializationWriter.FindSurrogate(type);
                    if (surrogate == null)
                    {
                        throw new NotSupportedException("No serialization surrogate to read this object");
                    }
                    return surrogate.Deserialize(this, type);
                default:
                    throw new InvalidDataException("Unknown object token");
            }
        }

        private static readonly Dictionary<string, Type> _typesByName = new Dictionary<string, Type>();

        /// <summary>
        /// Looks the full type name up in every loaded assembly; the answer is kept for next time.
        /// </summary>
        private static Type FindType(string fullName)
        {
            lock (_typesByName)
            {
                if (!_typesByName.TryGetValue(fullName, out Type type))
                {
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        type = assembly.GetType(fullName);
                        if (type != null)
                        {
                            break;
                        }
                    }
                    _typesByName.Add(fullName, type);
                }
                return type;
            }
        }
    }
}
