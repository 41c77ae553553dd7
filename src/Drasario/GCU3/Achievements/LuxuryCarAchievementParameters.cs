/*
 * Serializable settings for a car-cost achievement. They hold a currency type id, linked through
 * UniqueIdLinker to CurrencyType entries and Invalid until set, and a required car cost of
 * 1,000,000 by default.
 */
using System;
using Drasario.Core;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    [Serializable]
    internal sealed class LuxuryCarAchievementParameters : AchievementParameter
    {
        [SerializeField]
        [UniqueIdLinker(typeof(CurrencyType))]
        private UniqueId _currencyTypeId = UniqueId.Invalid;
        
        internal UniqueId CurrencyTypeId => _currencyTypeId;
        
        [SerializeField]
        private int _requiredCarCost = 1000000;
        internal int RequiredCarCost => _requiredCarCost;
    }
}
