/*
 * Maps project-defined names to bit positions and wraps a serialized bit array keyed by those
 * names. BitNames is a ScriptableObject whose list order fixes each name's bit index, and
 * TryGetBitToInt turns a name into a one-bit mask through TryGetIndexOfBitName. NamedBitArray only
 * holds the BitArray and hands it out by reference.
 */
using Drasario.Common;
using System;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Common.BitArrayWithNamedBits
{
    // Define in the project a class inheriting from this.
    public class BitNames : ScriptableObject
    {
        [Tooltip("Array storing the various tags of the project. They are represented as a string.")]
        [SerializeField]
        private string[] _bitNames;

        public string[] TagNames
        {
            get => _bitNames;
        }

        public int TagCount => _bitNames.Length;

        public bool TryGetBitName(int index, out string tag)
        {
            // The index must fall in 0..Length-1; on any miss the out value is String.Empty and
            // false is returned.
            if (_bitNames != null && index > -1 && _bitNames.Length > index)
            {
                tag = _bitNames[index];
                return true;
            }
            else
            {
                tag = String.Empty;
                return false;
            }
        }
        public bool TryGetIndexOfBitName(string tag, out int tagIndex)
        {
            if (_bitNames != null)
            {
                // Array.IndexOf yields the first matching position, so a duplicated name resolves
                // to its earliest index, and -1 when the name is absent.
                tagIndex = Array.IndexOf(_bitNames, tag);
                if (tagIndex > -1)
                    return true;
                return false;
            }
            else
            {
                tagIndex = -1;
                return false;
            }
        }

        public bool TryGetBitToInt(string tag, out int bit)
        {
            if (_bitNames != null)
            {
                if (TryGetIndexOfBitName(tag, out var tagIndex))
                {
                    // The mask is 2 to the power of the index: a name at index 3 gives 8.
                    bit = ((int)Mathf.Pow(2, tagIndex));
                    return true;
                }
                else
                {
                    bit = 0;
                    return false;
                }
            }
            else
            {
                bit = 0;
                return false;
            }
        }
    }

    [Serializable]
    public class NamedBitArray<t_bitNames> where t_bitNames : BitNames, new()
    {
        [SerializeField]
        private BitArray _tags;
        /// <summary>
        /// Returned by ref, so assigning through this property writes into _tags itself.
        /// </summary>
        public ref BitArray BitArray { get => ref _tags; }
    }
}
