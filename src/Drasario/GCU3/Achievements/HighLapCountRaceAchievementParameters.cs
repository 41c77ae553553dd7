/*
 * Serializable setting for the minimum lap count of a finished classic race, 10 by default.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    [Serializable]
    internal sealed class HighLapCountRaceAchievementParameters : AchievementParameter
    {
        [SerializeField]
        private int _requiredLapCount = 10;
        internal int RequiredLapCount => _requiredLapCount;
    }
}
