/*
 * Holds a 16-byte asset identifier in a fixed inline buffer and converts it to and from a
 * 32-character hex string. Create parses two characters per byte, and ToString writes them back in
 * the same swapped nibble order, so a string round-trips except that upper-case digits come back
 * lower-case. For example, bytes 0xBA, 0x01 print as "ab10". AreEquals compares the raw bytes one
 * by one.
 */
namespace Drasario.Graphics
{
    using UnityEngine;
    using System;

    [Serializable]
    public unsafe struct AssetGUID
    {
        /// <summary>
        /// The sizes are tied together: 16 bytes times 2 characters gives 32 characters,
        /// BitIncrement shifts the second digit into the high nibble, and BitMask keeps a single
        /// nibble.
        /// </summary>
        private const uint GUIDStringCharSize = 32u;
        private const uint GUIDByteSize = 16u;
        private const uint CharCountForEachByte = 2u;
        private const uint BitIncrement = 4u;
        private const uint BitMask = 15u;


        /// <summary>
        /// Being a fixed buffer, the 16 bytes sit inside the struct itself, so assigning an
        /// AssetGUID copies all of them.
        /// </summary>
        [SerializeField]
        public fixed byte value[16];

        /// <summary>
        /// Requires at least 32 characters. Within each byte the first hex digit goes in the low
        /// nibble, so "ab" becomes 0xBA. A character that is not hex counts as 0.
        /// </summary>
        public static unsafe AssetGUID Create(string guid)
        {
            AssetGUID asset = new AssetGUID();
            // Pins the string so its characters can be read through a raw pointer.
            fixed (char* guidString = guid)
            {
                for (uint byteIndex = 0; byteIndex < GUIDByteSize; ++byteIndex)
                {
                    byte* assetByte = asset.value + byteIndex;
                    *assetByte = 0;
                    // The first character of the pair lands in bits 0-3 and the second, after a
                    // 4-bit shift, in bits 4-7.
                    uint currentBit = 0;

                    for (uint hex = 0; hex < CharCountForEachByte; ++hex)
                    {
                        // Example: byteIndex 3 reads characters 6 and 7.
                        uint charIndex = byteIndex * CharCountForEachByte + hex;
                        // The return value is ignored because the out value is already zero for a
                        // rejected character.
                        TryConvertHexCharToByte(guidString[charIndex], out byte decimalValue);
                        *assetByte |= (byte) ((decimalValue & BitMask) << (int)currentBit);
                        currentBit += BitIncrement;
                    }
                }
            }
            return asset;
        }

        /// <summary>
        /// Inverse of Create: 32 lower-case hex characters, low nibble of each byte first.
        /// </summary>
        public static unsafe string ToString(AssetGUID guid)
        {
            const string hexChars = "0123456789abcdef";
            // The buffer lives on the stack only for this call; the string constructor copies the
            // 32 characters out of it.
            char* chars = stackalloc char[(int)GUIDStringCharSize];
            for (uint byteIndex = 0; byteIndex < GUIDByteSize; ++byteIndex)
            {
                byte b = guid.value[byteIndex];
                // The low nibble is written first, so b = 0x3C yields "c3".
                chars[byteIndex * CharCountForEachByte] = hexChars[(int)(b & BitMask)];
                chars[byteIndex * CharCountForEachByte + 1] = hexChars[(int)((b >> (int)BitIncrement) & BitMask)];
            }
            return new string(chars, 0, (int)GUIDStringCharSize);
        }

        /// <summary>
        /// Arguments are passed with in, so the 16-byte structs are not copied, and the loop stops
        /// at the first byte that differs.
        /// </summary>
        public static unsafe bool AreEquals(in AssetGUID a, in AssetGUID b)
        {
            for (uint byteIndex = 0; byteIndex < GUIDByteSize; ++byteIndex)
            {
                if (a.value[byteIndex] != b.value[byteIndex])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts both letter cases and yields values 0 to 15; false means the character was not a
        /// hex digit.
        /// </summary>
        static bool TryConvertHexCharToByte(char c, out byte b)
        {
            bool converted = false;
            b = 0;
            if (c >= '0' && c <= '9')
            {
                b = (byte)(c - '0');
                converted = true;
            }
            else if (c >= 'a' && c <= 'f')
            {
                b = (byte)(c - 'a' + 10);
                converted = true;
            }
            else if (c >= 'A' && c <= 'F')
            {
                b = (byte)(c - 'A' + 10);
                converted = true;
            }
            return converted;
        }

        /// <summary>
        /// Uses the same lower-case mapping as the hexChars table in ToString; a value of 16 or
        /// more gives '\0' and false.
        /// </summary>
        static bool TryConvertByteToHexChar(byte b, out char c)
        {
            bool converted = false;
            c = '\0';
            if (b >= 0 && b < 0x10)
            {
                if (b >= 0 && b <= 9) // 0 : 9
                {
                    c = (char)('0' + b);
                }
                else // 0xa : 0xf
                {
                    c = (char)('a' + b - 10);
                }
                converted = true;
            }
            return converted;
        }
    }
}
