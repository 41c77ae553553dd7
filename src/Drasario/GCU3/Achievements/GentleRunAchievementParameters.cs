/*
 * Serializable setting for the graze count that a single trigger must report, 15 unless changed in
 * serialized data.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    [Serializable]
    internal sealed class GentleRunAchievementParameters : AchievementParameter
    {
        [SerializeField]
        private int _requiredGrazingNumber = 15;
        internal int RequiredGrazingNumber => _requiredGrazingNumber;
    }
}
