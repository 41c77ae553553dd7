/*
 * Implements a hash map from unmanaged keys to unmanaged values. It stores the entries in a pool
 * of HashElement records and uses a GraphicsUnsafeHashTable that files pool slot indices under a
 * key derived from each entry's Hash128. Key comparison and hashing come from function pointers
 * supplied to Create. Adding an entry allocates a pool slot and registers its index in the table.
 * Removal finds the element, unregisters it, frees the slot and zeroes it. Growth resizes the pool
 * and the table to the same capacity.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    public unsafe partial struct GraphicsUnsafeHash<K,V> where K: unmanaged where V:unmanaged
    {
        /// <summary>
        /// Element storage; the table stores each entry's pool slot index.
        /// </summary>
        public GraphicsPoolAllocator<HashElement> elements;
        public GraphicsUnsafeHashTable table;

        /// <summary>
        /// Caller-supplied key comparison; IsValid requires it to be non-null.
        /// </summary>
        public delegate* <K*, K*, bool> keyEquals;
        public delegate* <K*, Hash128> hashFunc;

        public struct HashElement
        {
            public K key;
            public V value;
            public Hash128 hashKey;
        }

        public const int MinimumCapacity =  256;
        public static GraphicsUnsafeHash<K, V> Create(
            delegate* <K*, K*, bool> keyEquals, 
            delegate* <K*, Hash128> hashFunc,
            uint capacity = MinimumCapacity, 
            uint tableCount = 512, 
            Allocator allocator = Allocator.Persistent)
        {
            // Rounds tableCount up to a power of two: 512 stays 512 (511 has 23 leading zeros,
            // giving 1 << 9), and 300 becomes 512.
            tableCount = 1u << (31 - math.lzcnt(tableCount - 1) + 1);
            capacity = math.max(capacity, MinimumCapacity);

            GraphicsUnsafeHash<K, V> hash = new GraphicsUnsafeHash<K, V>() {
                elements = GraphicsPoolAllocator<HashElement>.Create(capacity),
                table = GraphicsUnsafeHashTable.Create(tableCount, capacity, Allocator.Persistent),
                keyEquals = keyEquals,
                hashFunc = hashFunc
            };

            // Zeroes every element record so unused slots read as default keys and values.
            UnsafeUtility.MemClear(
                hash.elements.memory, 
                UnsafeUtility.SizeOf<HashElement>() * hash.elements.allocator.count);
            return hash;
        }

        public static void Dispose(ref GraphicsUnsafeHash<K, V> hash)
        {
            GraphicsPoolAllocator<HashElement>.Dispose(ref hash.elements);
            GraphicsUnsafeHashTable.Dispose(ref hash.table);
        }

        public static bool IsValid(in GraphicsUnsafeHash<K, V> hash)
        {
            return GraphicsUnsafeHashTable.IsCreated(hash.table) && 
                hash.keyEquals != null && 
                GraphicsIndexAllocator.IsValid(hash.elements.allocator);
        }

        public static bool RemoveUniqueElement(ref GraphicsUnsafeHash<K, V> hash, K* key)
        {
            bool removed = false;
            Hash128 hashKey;
            HashElement* hashElement = GetUniqueElement(hash, key, out hashKey);
            if(hashElement != null)
            {
                GraphicsIndexAllocator.AllocationHandle hashHandle = GraphicsPoolAllocator<HashElement>.GetAllocationHandle(hash.elements, hashElement);
                // The table entry is filed by TableKey of the hash together with the slot index,
                // so removal passes the same pair that was used when the element was added.
                GraphicsUnsafeHashTable.Remove(ref hash.table, TableKey(hashKey), hashHandle.index);
                // The slot is freed before the record is zeroed; the pointer still addresses the
                // same pool block, so the clear stays inside it.
                GraphicsPoolAllocator<HashElement>.Free(ref hash.elements, hashHandle);

                *hashElement = default;

                removed = true;
            }
            return removed;
        }

        public static bool RemoveElement(ref GraphicsUnsafeHash<K,V> hash, K* key)
        {
            uint removedCount = 0;
            // Each pass removes one matching entry, so the loop removes every entry equal to key
            // and stops when the lookup finds none.
            while (RemoveUniqueElement(ref hash, key))
                removedCount++;
            return removedCount > 0;
        }

        public static uint Count(in GraphicsUnsafeHash<K, V> hash)
        {
            return GraphicsPoolAllocator<HashElement>.AllocatedCount(hash.elements);
        }

        public static void Clear(ref GraphicsUnsafeHash<K,V> hash)
        {
            // The pool and the table are reset together so no table entry refers to a freed slot.
            GraphicsPoolAllocator<HashElement>.Clear(ref hash.elements);
            GraphicsUnsafeHashTable.Clear(ref hash.table);
        }

        private static HashElement* AddElement(ref GraphicsUnsafeHash<K,V> hash, K* key, in Hash128 hashKey)
        {
            // Growth is also triggered when the pool and table capacities differ, which re-aligns
            // them. The pool grows by its default step, and the table is resized to the pool's new
            // count.
            if(!GraphicsPoolAllocator<HashElement>.HasSpace(hash.elements) ||
                hash.elements.allocator.count != hash.table.elementCount)
            {
                GraphicsPoolAllocator<HashElement>.Resize(ref hash.elements);
                GraphicsUnsafeHashTable.Resize(ref hash.table, hash.elements.allocator.count);
            }

            HashElement* hashElement;
            GraphicsIndexAllocator.AllocationHandle allocHandle = GraphicsPoolAllocator<HashElement>.Allocate(ref hash.elements, out hashElement);
            GraphicsUnsafeHashTable.AddElement(ref hash.table, TableKey(hashKey), allocHandle.index);

            hashElement->hashKey = hashKey;
            hashElement->key = *key;
            // The value starts as default; the caller fills it in through the returned pointer.
            hashElement->value = default;
            return hashElement;
        }


        /// <summary>
        /// Byte-wise hash over all SizeOf&lt;K&gt; bytes of the key, padding included.
        /// </summary>
        private static Hash128 HashFunc(K* element)
        {
            return Hash128.Compute(element, (ulong)UnsafeUtility.SizeOf<K>());
        }

        /// <summary>
        /// Compares keys byte for byte, so two keys are equal only when all SizeOf&lt;K&gt; bytes
        /// match.
        /// </summary>
        private static bool KeyEquals(K* a, K* b)
        {
            return UnsafeUtility.MemCmp(a, b, UnsafeUtility.SizeOf<K>()) == 0;
        }

        public static void Resize(ref GraphicsUnsafeHash<K, V> hash, uint capacity)
        {
            // Capacities below 256 are raised to 256, and the table gets the same capacity as the
            // pool.
            capacity = math.max(capacity, MinimumCapacity);
            GraphicsPoolAllocator<HashElement>.Resize(ref hash.elements, capacity);
            GraphicsUnsafeHashTable.Resize(ref hash.table, capacity);
        }
    }
}
