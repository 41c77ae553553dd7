/*
 * Serializable thresholds for the high-speed achievement: the total minutes needed, 5 by default
 * and converted to seconds by the agent, and the speed in km/h at or above which time counts, 300
 * by default.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    [Serializable]
    internal sealed class KeepHighSpeedAchievementParameters : AchievementParameter
    {
        [SerializeField]
        private float _requiredDurationInMinutes = 5;
        internal float RequiredDurationInMinutes => _requiredDurationInMinutes;
        
        [SerializeField]
        private float _minimumRequiredVelocityInKmH = 300;
        internal float MinimumRequiredVelocityInKmH => _minimumRequiredVelocityInKmH;
    }
}
