/*
 * A bucketed hash table that stores element indices, not values, in two native uint arrays. table
 * holds the head element of each bucket, and nexIndices holds, for each element index, the next
 * element in the same bucket. uint.MaxValue marks both an empty bucket and the end of a chain.
 * Keys are any 4-byte unmanaged value whose raw bits pick the bucket. To read a bucket, callers
 * start at GetSentinel and follow GetNext until SlotIsValid is false. Create allocates both
 * arrays, and Dispose frees them with the stored allocator.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics
{
    public unsafe struct GraphicsUnsafeHashTable
    {
        /// <summary>
        /// Capacity of nexIndices, meaning how many element indices can be linked; it is not a
        /// count of stored entries.
        /// </summary>
        public uint elementCount;
        /// <summary>
        /// Per-element link: nexIndices[i] is the element that follows i in its bucket chain, or
        /// uint.MaxValue at the end.
        /// </summary>
        public uint* nexIndices;

        /// <summary>
        /// Number of buckets. GetSlot masks with tableCount - 1, so only a power of two reaches
        /// every bucket.
        /// </summary>
        public uint tableCount;
        /// <summary>
        /// Bucket heads: table[s] is the most recently added element of bucket s, or uint.MaxValue
        /// when the bucket is empty.
        /// </summary>
        public uint* table;

        public Unity.Collections.Allocator allocator;

        public static GraphicsUnsafeHashTable Create(uint tableCount, uint capacity, Unity.Collections.Allocator allocator = Unity.Collections.Allocator.Persistent)
        {
            GraphicsUnsafeHashTable result = new GraphicsUnsafeHashTable
            {
                elementCount = capacity,
                nexIndices = GraphicsUnsafeUtility.Malloc<uint>(capacity, allocator),

                tableCount = tableCount,
                table = GraphicsUnsafeUtility.Malloc<uint>(tableCount, allocator),

                allocator = allocator
            };

            // Filling every byte with 0xFF makes each uint equal uint.MaxValue, the empty marker
            // that SlotIsValid rejects. nexIndices needs no fill because each entry is written
            // when its element is linked.
            UnsafeUtility.MemSet(result.table, byte.MaxValue, result.tableCount * UnsafeUtility.SizeOf<uint>());

            return result;
        }

        public static void Dispose(ref GraphicsUnsafeHashTable hash)
        {
            if(hash.nexIndices != null)
            {
                UnsafeUtility.Free(hash.nexIndices, hash.allocator);
                hash.nexIndices = null;
            }
            hash.elementCount = 0;

            if(hash.table != null)
            {
                UnsafeUtility.Free(hash.table, hash.allocator);
                hash.table = null;
            }
            hash.tableCount = 0;
        }

        public static bool IsCreated(in GraphicsUnsafeHashTable hash)
        {
            return hash.elementCount > 0 && hash.nexIndices != null && hash.table != null && hash.tableCount != 0;
        }

        public static void Clear(ref GraphicsUnsafeHashTable hash)
        {
            // Only the bucket heads are reset and capacity is kept. Old links in nexIndices become
            // unreachable and are overwritten by the next insert.
            UnsafeUtility.MemSet(hash.table, byte.MaxValue, hash.tableCount * UnsafeUtility.SizeOf<uint>());
        }

        public struct HashKey
        {
            public uint index;
            /// <summary>
            /// Reinterprets the raw 4 bytes of val as the key, so a float is hashed by its bit
            /// pattern rather than its numeric value. Types of any other size fail the assertion.
            /// </summary>
            public static HashKey Convert<T>(T val) where T : unmanaged
            {
                UnityEngine.Assertions.Assert.IsTrue(sizeof(T) == 4);
                return new HashKey { index = *(uint*)&val };
            }
        }

        public static void AddElement(ref GraphicsUnsafeHashTable hash, HashKey hashKey, uint elementIndex)
        {
            uint slot = GetSlot(hash, hashKey);
            // Growth happens before nexIndices[elementIndex] is written below. The slot computed
            // above stays correct because Resize never changes tableCount.
            if(elementIndex >= hash.elementCount)
            {
                Resize(ref hash);
            }

            // ADD to linked list (insert)
            hash.nexIndices[elementIndex] = hash.table[slot];
            // Together with the line above, this pushes onto the front of the chain: the new
            // element points at the old head and becomes the head, so iteration yields the newest
            // element first.
            hash.table[slot] = elementIndex;
        }

        public static void AddElement<T>(ref GraphicsUnsafeHashTable hash, T hashKey, uint elementIndex) where T : unmanaged
        {
            AddElement(ref hash, HashKey.Convert(hashKey), elementIndex);
        }

        public static void AddElement_Atomic(ref GraphicsUnsafeHashTable hash, HashKey hashKey, uint elementIndex)
        {
            uint slot = GetSlot(hash, hashKey);
            // Exchange installs elementIndex as the bucket head and returns the previous head,
            // which becomes its link. There is no Resize here, so elementIndex must already be
            // below elementCount.
            hash.nexIndices[elementIndex] = (uint)System.Threading.Interlocked.Exchange(ref *(int*)(hash.table + slot), (int)elementIndex); // Interlocked.Exchange only supports int.
        }

        public static void AddElement_Atomic<T>(ref GraphicsUnsafeHashTable hash, T hashKey, uint elementIndex) where T : unmanaged
        {
            AddElement_Atomic(ref hash, HashKey.Convert(hashKey), elementIndex);
        }

        public static void Remove(ref GraphicsUnsafeHashTable hash, HashKey hashKey, uint elementIndex)
        {
            // Indices at or above the capacity were never linked, so there is nothing to unlink.
            if (elementIndex >= hash.elementCount)
                return;

            uint slot = GetSlot(hash, hashKey);

            // Removing the head just promotes its successor, which may be uint.MaxValue and so
            // leave the bucket empty.
            if(hash.table[slot] == elementIndex)
            {
                hash.table[slot] = hash.nexIndices[elementIndex];
                return;
            }

            uint index = hash.table[slot];
            // Walks the chain looking for the predecessor of elementIndex and splices around it.
            // If the element is not in this bucket, the loop reaches uint.MaxValue and nothing
            // changes.
            while(SlotIsValid(index))
            {
                if (hash.nexIndices[index] == elementIndex)
                {
                    hash.nexIndices[index] = hash.nexIndices[elementIndex];
                    return;
                }
                index = hash.nexIndices[index];
            }
        }

        public static void Remove<T>(ref GraphicsUnsafeHashTable hash, T hashKey, uint elementIndex) where T : unmanaged
        {
            Remove(ref hash, HashKey.Convert(hashKey), elementIndex);
        }

        /// <summary>
        /// Returns the head of the key's bucket. The chain contains every element whose key shares
        /// the masked bits, not only exact key matches.
        /// </summary>
        public static uint GetSentinel(in GraphicsUnsafeHashTable hash, HashKey hashKey)
        {
            uint slot = GetSlot(hash, hashKey);
            return hash.table[slot];
        }

        public static uint GetSentinel<T>(in GraphicsUnsafeHashTable hash, T hashKey) where T : unmanaged
        {
            return GetSentinel(hash, HashKey.Convert(hashKey));
        }

        public static uint GetNext(in GraphicsUnsafeHashTable hash, uint index)
        {
            return hash.nexIndices[index];
        }

        public static bool SlotIsValid(uint slot)
        {
            return slot != uint.MaxValue;
        }

        // Increase the size of the arrays and copy the previous element in the new array.
        // If newCapacity is 0, double the current HashTable max element count. Else, use the given value.
        public static uint Resize(ref GraphicsUnsafeHashTable table, uint newCapacity = 0)
        {
            // Example: elementCount 64 with newCapacity 0 gives 128. An explicit newCapacity of 50
            // on the same table returns 0 and leaves it unchanged, because it would not grow.
            uint capacity = newCapacity != 0 ? newCapacity : table.elementCount * 2;

            if (capacity == 0 || capacity <= table.elementCount)      // If newCapacity is 0.
                return 0;

            // Only nexIndices grows; the bucket array and its heads are untouched, so existing
            // chains stay valid. Slots past the old capacity are left unset until they are linked.
            uint* nexIndices = GraphicsUnsafeUtility.Malloc<uint>(capacity, table.allocator);

            // Copy Old Value.
            if (table.elementCount > 0 && table.nexIndices != null)
            {
                UnsafeUtility.MemCpy(nexIndices, table.nexIndices, table.elementCount * sizeof(uint));
                UnsafeUtility.Free(table.nexIndices, table.allocator);
            }

            table.elementCount = capacity;
            table.nexIndices = nexIndices;
            return capacity;
        }

        private static uint GetSlot(in GraphicsUnsafeHashTable hash, in HashKey hashKey)
        {
            // Example: tableCount 8 and key 13 give 13 & 7 = 5.
            return hashKey.index & (hash.tableCount - 1);
        }
    }
}
