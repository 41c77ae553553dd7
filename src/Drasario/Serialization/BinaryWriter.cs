/*
 * Subclass of System.IO.BinaryWriter that emits the IEEE bits of float and double values low byte
 * first, whatever the platform's byte order. Each value is assembled in a reused scratch array.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Drasario.Serialization
{
    [Serializable]
    public class BinaryWriter : System.IO.BinaryWriter
    {
        /// <summary>
        /// Scratch space for one value: 16 bytes, of which doubles use 8 and floats 4.
        /// </summary>
        private byte[] _buffer;

        protected BinaryWriter()
        {
            _buffer = new byte[16];
        }

        public BinaryWriter(Stream output) : base(output)
        {
            _buffer = new byte[16];
        }

        public BinaryWriter(Stream output, Encoding encoding) : base(output, encoding)
        {
            _buffer = new byte[16];
        }

        public override void Write(double value)
        {
            // Shifting the 64-bit pattern right by 8 per byte gives little-endian order. For
            // example, 1.0 (bits 0x3FF0000000000000) is written as 00 00 00 00 00 00 F0 3F.
            var bits = (ulong) BitConverter.DoubleToInt64Bits(value);
            _buffer[0] = (byte) bits;
            _buffer[1] = (byte) (bits >> 8);
            _buffer[2] = (byte) (bits >> 16);
            _buffer[3] = (byte) (bits >> 24);
            _buffer[4] = (byte) (bits >> 32);
            _buffer[5] = (byte) (bits >> 40);
            _buffer[6] = (byte) (bits >> 48);
            _buffer[7] = (byte) (bits >> 56);
            OutStream.Write(_buffer, 0, 8);
        }

        public override void Write(float value)
        {
            var bits = (uint) BitConverter.SingleToInt32Bits(value);
            _buffer[0] = (byte) bits;
            _buffer[1] = (byte) (bits >> 8);
            _buffer[2] = (byte) (bits >> 16);
            _buffer[3] = (byte) (bits >> 24);
            OutStream.Write(_buffer, 0, 4);
        }
    }
}
