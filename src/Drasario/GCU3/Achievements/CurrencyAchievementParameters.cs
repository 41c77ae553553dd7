/*
 * Serialized settings for the currency achievement: which currency type to watch and how many
 * credits unlock it.
 */
using System;
using Drasario.Core;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
	/// <summary>
	/// This class contains data for the currency achievement.
	/// </summary>
	[Serializable]
    internal sealed class CurrencyAchievementParameters : AchievementParameter
    {
        [SerializeField]
        [UniqueIdLinkerAttribute(typeof(CurrencyType))]
        private UniqueId _currencyId = UniqueId.Invalid;

        [SerializeField]
        private int _requiredCurrencyCredits = 100000;

        internal UniqueId CurrencyId => _currencyId;
        internal int RequiredCurrencyCredits => _requiredCurrencyCredits;
    }
}
