/*
 * Serializable setting for the total number of highway grazes needed across all races, 1000 by
 * default.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    [Serializable]
    internal sealed class HighwayMasterAchievementParameters : AchievementParameter
    {
        [SerializeField]
        private int _requiredGrazedVehiclesCount = 1000;
        internal int RequiredGrazedVehiclesCount => _requiredGrazedVehiclesCount;
    }
}
