/*
 * Maps consumables to hard-currency conversion entries and converts an amount of a consumable into
 * a hard-currency price. Each entry carries its own Consumable and its conversion rule, such as a
 * rate or a pivot. Lookups scan the list for an entry whose Consumable matches. The list is
 * serialized and hidden from the inspector, and equality compares the entries in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Core.Purchase;

namespace Purchase
{
    [Serializable]
    public class ConsumableHardConversionDescription
    {
        protected bool _unfolded = false;

        [DtdSerializeField]
        [HideInInspector]
        protected List<IConsumableHardConversion> _consumableConversionRates = new List<IConsumableHardConversion>();
        /// <summary>
        /// Entries are not kept unique by Consumable; when two entries share one, only the first is
        /// ever used, because Find returns the first match.
        /// </summary>
        public List<IConsumableHardConversion> ConsumableConversionRates { get { return _consumableConversionRates; } set { _consumableConversionRates = value; } }

        protected Consumable _selectedConsumable = Consumable.Count;
        protected ConsumableHardConversionType _selectedConversionType = ConsumableHardConversionType.Rate;
        
        public ConsumableHardConversionDescription()
        {
        }

        /// <summary>
        /// On a match the entry writes convertedPrice and the method returns true. With no entry,
        /// convertedPrice is forced to 0 and false is returned, so test the result before trusting
        /// a zero price. Example: a rate entry of 0.5 and an amount of 3 give ceil(1.5) = 2.
        /// </summary>
        public bool GetHardCurrencyConvertedPrice(Consumable originalConsumable, float amountToConvert, ref float convertedPrice)
        {
            if (ContainsCurrency(originalConsumable))
            {
                IConsumableHardConversion conversionOpt = GetCurrencyConversion(originalConsumable);
                conversionOpt.GetHardCurrencyConvertedPrice(amountToConvert, ref convertedPrice);
                return true;
            }
            else
            {
                convertedPrice = 0;
                return false;
            }
        }

        bool ContainsCurrency(Consumable originalConsumable)
        {
            // Matches by Consumable value only; an empty list returns false for every consumable.
            return _consumableConversionRates.Exists(conversion => { return conversion.Consumable == originalConsumable; });
        }

        IConsumableHardConversion GetCurrencyConversion(Consumable originalConsumable)
        {
            // Returns the first matching entry, or null when there is none;
            // GetHardCurrencyConvertedPrice calls it only after ContainsCurrency has succeeded.
            return _consumableConversionRates.Find(conversion => { return conversion.Consumable == originalConsumable; });
        }

        public bool IsConsumableConvertible(Consumable originalConsumable)
        {
            return ContainsCurrency(originalConsumable);
        }

        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            ConsumableHardConversionDescription _consumableHardConversionDescription = obj as ConsumableHardConversionDescription;

            if (_consumableConversionRates.Count != _consumableHardConversionDescription._consumableConversionRates.Count)
                return false;

            for(int iConversion = 0; iConversion < _consumableConversionRates.Count; ++iConversion)
            {
                // Entries are compared pairwise with their own Equals, so the same entries in a
                // different order make the descriptions unequal.
                if (!_consumableConversionRates[iConversion].Equals(_consumableHardConversionDescription._consumableConversionRates[iConversion]))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

    }    
}
