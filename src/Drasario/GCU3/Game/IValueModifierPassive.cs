/*
 * Base for passives that change an integer value. A serialized direction, percentage and flat
 * amount are combined by MakeFinalComputation into a signed delta, and subclasses return that
 * delta from GetFlatModification. It also carries a localized title, a description and replacement
 * keys, and reports PassiveType.ValueModifier.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Localization;
using Drasario.Common;
using Drasario.GCU3.Localization;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public abstract class IValueModifierPassive : IPassive
    {
        public enum ModifierType
        {
            Reduction,
            Augmentation
        }
        
        [Header("Modifier")]
        [Tooltip("The modifier can have negative impact (reduction) or positive impact (augmentation).")]
        [DtdSerializeField] private ModifierType _modifierType;

        [Tooltip("Percentage to apply. Min = 0% / Max = 100%.")]
        [DtdSerializeField] private int _percentageModifier;

        [Tooltip("Flat to apply. Exemple : 15 with reduction type = -15 on given value.")]
        [DtdSerializeField] private int _flatModifier;
        
        [Header("Localization")]
        [DtdSerializeField] private LocalizedString _titleLocalizedString   = new LocalizedString();
        [DtdSerializeField] private LocalizedString _descriptionLocalizedString = new LocalizedString();
        [DtdSerializeField] private List<ReplacementStringKeyValue> _replacementStringKeyValue      = new List<ReplacementStringKeyValue>();

        /// <summary>
        /// Returns a change to add to the value, not the new value. The percentage is clamped to
        /// 0–100 and applied to currentValue with truncating integer division, then the flat amount
        /// is added, and the sum is negated for Reduction. Example: current 200, 10%, flat 15 gives
        /// 20 + 15 = 35, so +35 for Augmentation or -35 for Reduction.
        /// </summary>
        protected int MakeFinalComputation(int currentValue)
        {
            int clampedPercentageModifier = Math.Clamp(_percentageModifier, 0, 100);
            
            int computedPercentageValue = (currentValue * clampedPercentageModifier) / 100; 
            int computedValue = computedPercentageValue + _flatModifier;

            if (_modifierType == ModifierType.Reduction)
            {
                // A reduction larger than the value is capped at the value itself, so value plus
                // delta ends at 0. Example: current 20, 50%, flat 15 gives 10 + 15 = 25, which is
                // capped to 20 and returned as -20. Augmentation has no cap.
                if ((currentValue - computedValue) < 0)
                {
                    // Clamp to 0
                    computedValue = currentValue;
                }
            }
                
            return _modifierType == ModifierType.Reduction ? -computedValue : computedValue;
        }

        public abstract int GetFlatModification(int currentValue, object optionalObject = null);

        public string GetTypeName()
        {
            return GetType().Name;
        }

        public PassiveType GetPassiveType()
        {
            return PassiveType.ValueModifier;
        }
        
        public LocalizedString GetLocalizedTitle()
        {
            return _titleLocalizedString;
        }

        public LocalizedString GetLocalizedDescription()
        {
            return _descriptionLocalizedString;
        }

        public List<ReplacementStringKeyValue> GetReplacementStringKeys()
        {
            return _replacementStringKeyValue;
        }
    }
}
