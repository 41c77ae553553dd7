/*
 * Serializable setting for the speed in km/h the hero vehicle must exceed, 400 by default.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    [Serializable]
    internal sealed class PeakVelocityAchievementParameters : AchievementParameter
    {
        [SerializeField]
        private float _requiredVelocityInKmH = 400.0f;

        internal float RequiredVelocityInKmH => _requiredVelocityInKmH;
    }
}
