/*
 * Serializable setting for the part type id treated as neon, linked through UniqueIdLinker to
 * VehiclePartTypeDescription entries and Invalid until set in serialized data.
 */
using System;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    [Serializable]
    internal sealed class NeonAchievementParameters : AchievementParameter
    {
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private UniqueId _neonPartTypeId = UniqueId.Invalid;
        
        internal UniqueId NeonPartTypeId => _neonPartTypeId;
    }
}
