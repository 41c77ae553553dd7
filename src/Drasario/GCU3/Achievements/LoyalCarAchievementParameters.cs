/*
 * Serializable setting for the distance in kilometres one vehicle model must reach, 1000 by
 * default; the agent converts it to metres.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    [Serializable]
    internal sealed class LoyalCarAchievementParameters : AchievementParameter
    {
        [SerializeField]
        private float _requiredDistanceInKm = 1000.0f;
        internal float RequiredDistanceInKm => _requiredDistanceInKm;
    }
}
