/*
 * Defines a vehicle decal and groups a vehicle's decals by level. VehicleDecal holds the
 * serialized decal data, including which part of the car it targets and the platforms it is
 * allowed on. VehicleDescription sorts its decals into one VehicleDecalCollection per DecalTarget,
 * keyed by decal UniqueId, and calls OnPostDeserialize on each so the entries are ordered by
 * level. DecalTargetComparer lets DecalTarget key those dictionaries, comparing values directly
 * and hashing by the enum's integer value.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Platforms;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public struct DecalTargetComparer : IEqualityComparer<DecalTarget>
    {
        public bool Equals(DecalTarget x, DecalTarget y)
        {
            return x == y;
        }

        public int GetHashCode(DecalTarget x)
        {
            return (int)x;
        }
    }

    public class VehicleDecal : IUnique
    {
        [DtdSerializeField]
        private int _level;

        [DtdSerializeField]
        private int _neededWorkshopRank;

        [DtdSerializeField]
        private DecalTarget _target;

        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        
        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehicleDescription)), HideInInspector]
        private UniqueId _vehicleUniqueId = UniqueId.Invalid;

        [DtdSerializeField]
        private string _name = "Unnamed";

        [DtdSerializeField]
        private AddressableReference _textureAddressableReference = AddressableReference.Default;

        [DtdSerializeField]
        private DevicePlatform _allowedPlatforms = DevicePlatform.All;
        public VehicleDecal()
        {
            
        }

        public VehicleDecal(UniqueId uniqueId)
        {
            _uniqueId = uniqueId;
        }

        public UniqueId UniqueId => _uniqueId;

        public UniqueId VehicleUniqueId => _vehicleUniqueId;

        public string Name => _name;

        public int Level => _level;

        public int NeededWorkshopRank => _neededWorkshopRank;

        public DecalTarget Target => _target;

        public AddressableReference TextureAddressableReference => _textureAddressableReference;

        /// <summary>
        /// True when DeviceHelper matches the running device against the allowed platform flags,
        /// which default to All.
        /// </summary>
        public bool AvailableInGame => DeviceHelper.MatchPlatform(_allowedPlatforms);
        public DevicePlatform AllowedPlatforms => _allowedPlatforms;
    }

    public class VehicleDecalCollection : Dictionary<UniqueId, VehicleDecal>
    {
        /// <summary>
        /// Derived from the entry count, so with levels 0, 1 and 2 it is 2; it equals the highest
        /// level only when levels run from 0 with no gaps.
        /// </summary>
        public int MaxLevel => Count - 1;

        /// <summary>
        /// Scans in dictionary order and returns the first decal with that level, or null if none
        /// has it.
        /// </summary>
        public VehicleDecal GetDecalByLevel(int decalLevel)
        {
            foreach (var decal in this)
            {
                if (decal.Value.Level.Equals(decalLevel))
                {
                    return decal.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// A decal whose UniqueId is already present is skipped, so the first one added wins; the
        /// inherited Add(key, value) would throw on the same duplicate.
        /// </summary>
        public void Add(VehicleDecal decal)
        {
            if (!ContainsKey(decal.UniqueId))
            {
                Add(decal.UniqueId, decal);
            }
        }

        public void OnPostDeserialize()
        {
            // Orders the entries by level through the Drasario.Common extension on the
            // dictionary.
            this.Sort(CompareDecalByLevel);
        }

        private static int CompareDecalByLevel(KeyValuePair<UniqueId, VehicleDecal> x, KeyValuePair<UniqueId, VehicleDecal> y)
        {
            return x.Value.Level.CompareTo(y.Value.Level);
        }
    }
}
