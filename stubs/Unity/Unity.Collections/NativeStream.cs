// Stand-in for Unity Collections (Unity.Collections.NativeStream.Reader): not the package; only the
// reader that part files call. A stream holds, for each foreach index, the items written there;
// a default reader has no index and reads nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeStream
    {
        public unsafe struct Reader
        {
            internal List<byte[]>[] _blocks;
            int _index;
            int _item;
            byte[] _current;

            public int ForEachCount => _blocks?.Length ?? 0;

            /// <summary>Starts reading one foreach index and returns how many items it holds.</summary>
            public int BeginForEachIndex(int foreachIndex)
            {
                if (foreachIndex < 0 || foreachIndex >= ForEachCount) throw new ArgumentOutOfRangeException(nameof(foreachIndex));
                _index = foreachIndex;
                _item = 0;
                return _blocks[foreachIndex].Count;
            }

            public void EndForEachIndex() { _item = 0; }

            public ref T Read<T>() where T : unmanaged
            {
                var items = _blocks[_index];
                if (_item >= items.Count) throw new InvalidOperationException("Read past the items of this foreach index");
                _current = items[_item++];
                return ref MemoryMarshal.AsRef<T>(_current);
            }
        }
    }
}
