/*
 * Conversion entry that prices a consumable amount by multiplying it by a fixed rate and rounding
 * up to a whole number. Both consumable constructors tag the entry as the rate kind; without a
 * rate argument the rate is 1.
 */
using System;

using UnityEngine;

using Drasario.Common;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Core.Purchase;

namespace Purchase
{
    public class ConsumableRateConversion : IConsumableHardConversion
    {
        [DtdSerializeField]
        protected float _rate = 1.0f;
        public float Rate { get => _rate; set => _rate = value; }

        public ConsumableRateConversion()
        {
        }

        public ConsumableRateConversion(Consumable consumable, float rate) : base(consumable)
        {
            _rate = rate;
            _type = ConsumableHardConversionType.Rate;
        }

        // redondant at the dev level because this constructor is also used by unity inspector instanciate
        public ConsumableRateConversion(Consumable consumable) : base(consumable)
        {
            // With a rate of 1 the price is just the amount rounded up; for example, 2.3 becomes
            // 3.
            _rate = 1.0f;
            _type = ConsumableHardConversionType.Rate;
        }

        // Method
        public override bool GetHardCurrencyConvertedPrice(float amountToConvert, ref float convertedPrice)
        {
            // Rounding up means any fraction costs a full unit: an amount of 250 at rate 0.013
            // gives 3.25, which becomes 4. A zero amount gives 0.
            convertedPrice = Mathf.Ceil(amountToConvert * _rate);
            return true;
        }

        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (!base.Equals(obj))
                return false;

            ConsumableRateConversion _consumableRateConversion = obj as ConsumableRateConversion;

            // Exact float comparison, so rates that differ only by float rounding are unequal.
            if (_rate != _consumableRateConversion._rate)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
