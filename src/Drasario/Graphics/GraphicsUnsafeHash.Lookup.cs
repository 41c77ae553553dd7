using Unity.Collections;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Lookups of the hash: a key's chain is walked from its table slot, and an element matches
    /// when its stored hash and its key (through keyEquals) both match.
    /// </summary>
    public unsafe partial struct GraphicsUnsafeHash<K, V>
    {
        /// <summary>
        /// Hashes keys bytewise (HashFunc); keyEquals still decides equality.
        /// </summary>
        public static GraphicsUnsafeHash<K, V> Create(
            delegate* <K*, K*, bool> keyEquals,
            uint capacity = MinimumCapacity,
            uint tableCount = 512,
            Allocator allocator = Allocator.Persistent)
        {
            return Create(keyEquals, &HashFunc, capacity, tableCount, allocator);
        }

        /// <summary>
        /// Hashes and compares keys bytewise (HashFunc, KeyEquals), for keys without padding.
        /// </summary>
        public static GraphicsUnsafeHash<K, V> Create(uint capacity, uint tableCount, Allocator allocator = Allocator.Persistent)
        {
            return Create(&KeyEquals, &HashFunc, capacity, tableCount, allocator);
        }

        /// <summary>
        /// The table keys a slot on the first 32 bits of the 128-bit hash.
        /// </summary>
        private static GraphicsUnsafeHashTable.HashKey TableKey(Hash128 hashKey)
        {
            return new GraphicsUnsafeHashTable.HashKey { index = *(uint*)&hashKey };
        }

        private static HashElement* GetUniqueElement(in GraphicsUnsafeHash<K, V> hash, K* key, out Hash128 hashKey)
        {
            hashKey = hash.hashFunc(key);
            for (uint index = GraphicsUnsafeHashTable.GetSentinel(hash.table, TableKey(hashKey));
                 GraphicsUnsafeHashTable.SlotIsValid(index);
                 index = GraphicsUnsafeHashTable.GetNext(hash.table, index))
            {
                HashElement* element = hash.elements.memory + index;
                if (element->hashKey == hashKey && hash.keyEquals(&element->key, key))
                    return element;
            }
            return null;
        }

        /// <summary>
        /// value points into the pool and stays valid until the hash grows or the key is removed.
        /// </summary>
        public static bool TryGetUniqueElement(in GraphicsUnsafeHash<K, V> hash, K* key, out V* value)
        {
            HashElement* element = GetUniqueElement(hash, key, out _);
            value = element != null ? &element->value : null;
            return element != null;
        }

        /// <summary>
        /// Adds the key when it is not there yet (its value starts as default) and returns true;
        /// when it is there, value points to the stored value and the result is false.
        /// </summary>
        public static bool AddUniqueElement(ref GraphicsUnsafeHash<K, V> hash, K* key, out V* value)
        {
            HashElement* element = GetUniqueElement(hash, key, out Hash128 hashKey);
            bool added = element == null;
            if (added)
                element = AddElement(ref hash, key, hashKey);
            value = &element->value;
            return added;
        }
    }
}
