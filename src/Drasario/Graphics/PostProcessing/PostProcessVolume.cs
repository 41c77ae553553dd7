/*
 * A volume holding settings assets, an optional collider that is forced to be a trigger, and a
 * blend distance. OnEnable builds an unmanaged chained hash table keyed by each setting's type
 * hash and then registers with PostProcessVolumesManager. OnDisable unregisters the volume and
 * frees the table. ComputeWeight gives the volume's influence at a position from the layer masks
 * and the distance to the collider; a volume without a collider is global.
 * TryGetPostProcessingSettings, HasType and CountType all walk the same bucket chain.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

using Drasario.Common;


namespace Drasario.Graphics.PostProcessing
{
    [ExecuteAlways]
    public class PostProcessVolume : MonoBehaviour
    {
        /// <summary>
        /// Pool node holding the settings index, that setting's type, and the next node in its
        /// bucket chain.
        /// </summary>
        private unsafe struct HashElement
        {
            public int index;
            public PostProcessSettings.PostProcessSettingsType type;
            public unsafe HashElement* next;
        }
        
        [SerializeField, HideInInspector, Range(0.0f, 1.0f)]
        private float _weight = 1.0f;

        /// <summary>
        /// int.MaxValue sets bits 0 to 30, so by default it overlaps any rendering layer mask
        /// except one that has only bit 31 set.
        /// </summary>
        [SerializeField, HideInInspector]
        private int _renderingLayerMask = int.MaxValue;
        
        [SerializeField, HideInInspector]
        private PostProcessSettings[] _postProcessSettings = null;

        [SerializeField, HideInInspector]
        private Collider _collider = null;

        /// <summary>
        /// Zero gives a hard edge: full weight at or inside the collider and none beyond it.
        /// </summary>
        [SerializeField, HideInInspector]
        private float _blendDistance = 0.0f;

        /// <summary>
        /// The pool has one node per settings slot, indexed like _postProcessSettings, and _hash
        /// holds one bucket head per slot. Both are persistent allocations freed in CreateTypeHash
        /// and OnDisable.
        /// </summary>
        private unsafe HashElement* _hashElementPool = null;
        private unsafe HashElement** _hash = null;

        /// <summary>
        /// Collider bounds, refreshed in OnEnable and on every non-global ComputeWeight call.
        /// </summary>
        private Bounds _bounds;

        /// <summary>
        /// Turning the collider into a trigger keeps the volume's shape out of physical contacts.
        /// </summary>
        private void Awake()
        {
            _collider = gameObject.GetComponentNoAlloc<Collider>();
            
            if (_collider != null && !_collider.isTrigger)
            {
                _collider.isTrigger = true;
            }
        }

        /// <summary>
        /// The table is built before the volume registers.
        /// </summary>
        public void OnEnable()
        {
            CreateTypeHash();
            
            if (_collider != null)
            {
                _bounds = _collider.bounds;
            }
            
            PostProcessVolumesManager.Register(this);
        }

        /// <summary>
        /// Unregisters before freeing, then nulls each pointer so the lookups return false or 0.
        /// </summary>
        public unsafe void OnDisable()
        {
            PostProcessVolumesManager.Unregister(this);
            
            if (_hash != null)
            {
                UnsafeUtility.Free(_hash, Allocator.Persistent);
                _hash = null;
            }

            if (_hashElementPool != null)
            {
                UnsafeUtility.Free(_hashElementPool, Allocator.Persistent);
                _hashElementPool = null;
            }
        }

        /// <summary>
        /// Frees any earlier table first, so calling it again rebuilds the table from scratch. A
        /// null or empty settings array leaves both pointers null.
        /// </summary>
        public unsafe void CreateTypeHash()
        {
            if (_hash != null)
            {
                UnsafeUtility.Free(_hash, Allocator.Persistent);
                _hash = null;
            }
            
            if (_hashElementPool != null)
            {
                UnsafeUtility.Free(_hashElementPool, Allocator.Persistent);
                _hashElementPool = null;
            }
            
            if (_postProcessSettings == null || _postProcessSettings.Length == 0)
            {
                return;
            }
            
            // Bucket count equals the number of settings slots. The buckets are zeroed so empty
            // ones read as null.
            _hash = (HashElement**)UnsafeUtility.Malloc(_postProcessSettings.Length * sizeof(HashElement*), 4, Allocator.Persistent);
            UnsafeUtility.MemClear(_hash, _postProcessSettings.Length * sizeof(HashElement*));

            uint hash;
            HashElement** hashBucket;
            HashElement* insertEntry;

            // The pool is not cleared. Nodes for null slots stay unset but are never linked into a
            // bucket.
            _hashElementPool = (HashElement*)UnsafeUtility.Malloc(_postProcessSettings.Length * UnsafeUtility.SizeOf<HashElement>(), UnsafeUtility.AlignOf<HashElement>(), Allocator.Persistent);
            for(int i = 0; i < _postProcessSettings.Length; ++i)
            {
                if (_postProcessSettings[i] == null)
                {
                    continue;
                }

                var type = _postProcessSettings[i].GetPostProcessSettingsType();

                // The uint cast keeps the bucket index non-negative; for example, hashCode -7 with
                // 3 slots becomes 4294967289 % 3 = 0.
                hash = (uint)type.hashCode % (uint)_postProcessSettings.Length;
                hashBucket = _hash + hash;
                
                insertEntry = _hashElementPool + i;
                insertEntry->index = i;
                insertEntry->type = type;
                // Inserts at the head of the chain, so with duplicate types the highest index
                // comes first.
                insertEntry->next = *hashBucket;
                *hashBucket = insertEntry;
            }
        }
        
        /// <summary>
        /// A volume with no collider is global. The weight is zero when the volume's layer is
        /// outside the culling mask or when the rendering layer masks share no bit.
        /// </summary>
        public void ComputeWeight(in Vector3 position, in int cullingMask, in int renderingLayerMask, out float weight, out bool isGlobal)
        {
            isGlobal = _collider == null;
            
            if (!isGlobal)
            {
                 _bounds = _collider.bounds;
            }
            
            if ((cullingMask & (1 << gameObject.layer)) == 0 ||
                ((_renderingLayerMask & renderingLayerMask) == 0))
            {
                weight = 0.0f;
                return;
            }
            
            weight = ComputeWeight(position, _collider, _bounds, _blendDistance, isGlobal, _weight);
        }

         /// <summary>
         /// Returns the first match in the chain, which is the highest-index setting of that type.
         /// The direct cast throws if the stored object is not a T.
         /// </summary>
         public unsafe bool TryGetPostProcessingSettings<T>(PostProcessSettings.PostProcessSettingsType type, out T setting) where T : PostProcessSettings
        {
            setting = null;
            
            if (_hash == null || _hashElementPool == null || _postProcessSettings == null || _postProcessSettings.Length == 0)
            {
                return false;
            }
            
            HashElement* element = null;

            uint hash = (uint)type.hashCode % (uint)_postProcessSettings.Length;

            var hashBucket = _hash + hash;
            var hashElement = *hashBucket;
            while(hashElement != null)
            {
                if(hashElement->type.hashCode == type.hashCode)
                {
                    element = hashElement;
                    break;
                }

                hashElement = hashElement->next;
            }

            // Range check on the stored index before it is used into the managed array.
            if(element != null &&
               element->index >= 0 &&
               element->index < _postProcessSettings.Length)
            {
                setting = (T)_postProcessSettings[element->index];
                return true;
            }

            return false;
        }

        public unsafe bool HasType(PostProcessSettings.PostProcessSettingsType type)
        {
            if (_hash == null || _hashElementPool == null || _postProcessSettings == null || _postProcessSettings.Length == 0)
            {
                return false;
            }

            uint hash = (uint)type.hashCode % (uint)_postProcessSettings.Length;

            var hashBucket = _hash + hash;
            var hashElement = *hashBucket;
            while (hashElement != null)
            {
                if (hashElement->type.hashCode == type.hashCode)
                {
                    return true;
                }

                hashElement = hashElement->next;
            }

            return false;
        }

        /// <summary>
        /// Counts every node in the bucket with the same hash; for example, two settings of one
        /// type give 2.
        /// </summary>
        public unsafe uint CountType(PostProcessSettings.PostProcessSettingsType type)
        {
            if (_hash == null || _hashElementPool == null || _postProcessSettings == null || _postProcessSettings.Length == 0)
            {
                return 0;
            }
            
            uint count = 0;

            uint hash = (uint)type.hashCode % (uint)_postProcessSettings.Length;

            var hashBucket = _hash + hash;
            var hashElement = *hashBucket;
            while (hashElement != null)
            {
                if (hashElement->type.hashCode == type.hashCode)
                {
                    ++count;
                }

                hashElement = hashElement->next;
            }

            return count;
        }

        /// <summary>
        /// Returns 0 when the weight is near zero and the full weight when global. Otherwise it
        /// fades linearly over the blend distance; for example, weight 1, blendDistance 2 and
        /// distance 0.5 give 1 × (1 − 0.25) = 0.75.
        /// </summary>
        private static float ComputeWeight(in Vector3 position, Collider collider, Bounds bounds, float blendDistance, bool isGlobal, float weight)
        {
            if (weight <= Mathf.Epsilon)
            {
                return 0.0f;
            }
            
            if (isGlobal)
            {
                return weight;
            }

            // The epsilon keeps a distance exactly equal to blendDistance, including 0 with a zero
            // blend distance, inside the range.
            float blendDistanceEps = blendDistance + Mathf.Epsilon;
            
            var boundsFarDistance = bounds.size;
            // Coarse rejection uses the bounds' largest full size plus the blend distance, before
            // the costlier ClosestPoint query.
            float boundsMaximumRadius = Mathf.Max(boundsFarDistance.x, Mathf.Max(boundsFarDistance.y, boundsFarDistance.z));
            if (Vector3.Distance(position, bounds.center) > boundsMaximumRadius + blendDistanceEps)
            {
                return 0.0f;
            }
            
            // ClosestPoint returns the position itself when it lies inside the collider, so the
            // distance is 0 there and the full weight applies.
            var closestPoint = collider.ClosestPoint(position);
            float distance = Vector3.Distance(position, closestPoint);

            if (distance > blendDistanceEps)
            {
                return 0.0f;
            }
            
            // A zero blend distance returns the full weight and avoids dividing by zero.
            if (blendDistance > Mathf.Epsilon)
            {
                return weight * (1.0f - Mathf.Clamp01(distance / blendDistance));
            }

            return weight;
        }
    }
}
