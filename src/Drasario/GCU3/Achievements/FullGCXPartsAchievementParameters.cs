/*
 * Serialized settings read by FullGCXPartsAchievement: eligible part type ids, a general minimum
 * level, and a brake type id with its own minimum. The id list is exposed only as a count plus an
 * indexed getter.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    /// <summary>
    /// Designer-tuned thresholds for the full GCX parts achievement.
    /// </summary>
    [Serializable]
    internal sealed class FullGCXPartsAchievementParameters : AchievementParameter
    {
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private List<UniqueId> _eligibleGCXPartTypeId;
        /// <summary>
        /// Throws if the serialized list was never assigned.
        /// </summary>
        internal int EligibleGCXPartTypeIdCount => _eligibleGCXPartTypeId.Count;
        
        [SerializeField]
        private int _minGCXLevel = 7;
        internal int MinGCXLevel => _minGCXLevel;

#region Brake Specific
        /// <summary>
        /// If left as UniqueId.Invalid, brakes whose real type id differs are judged against
        /// MinGCXLevel.
        /// </summary>
        [Header("Specific for Brakes")]
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private UniqueId _brakePartTypeId = UniqueId.Invalid;
        internal UniqueId BrakePartTypeId => _brakePartTypeId;
        
        [SerializeField]
        private int _minBrakeGCXLevel = 4;
        internal int MinBrakeGCXLevel => _minBrakeGCXLevel;
#endregion Brake Specific
        
        /// <summary>
        /// Valid indexes run from 0 to EligibleGCXPartTypeIdCount minus 1; List indexing throws
        /// outside that range.
        /// </summary>
        public UniqueId GetEligibleGCXPartTypeIdAt(int index)
        {
            return _eligibleGCXPartTypeId[index];
        }
    }
}
