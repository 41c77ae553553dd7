/*
 * Base serializable conversion of an amount of a consumable into hard currency. The default
 * GetHardCurrencyConvertedPrice returns false and leaves the ref price unchanged, so derived types
 * must override it to convert anything. Two conversions are equal when they have the same runtime
 * type and the same consumable; _type plays no part in equality.
 */
using Drasario.Common;
using Drasario.Core.Purchase;
using Drasario.Serialization;
using System;

namespace Purchase
{
    [Serializable]
    public class IConsumableHardConversion
    {
        /*** Serialized fields ***/

        [DtdSerializeField]
        protected ConsumableHardConversionType _type;

        public Consumable Consumable
        {
            get => _consumable;
            set { _consumable = value; }
        }

        [DtdSerializeField]
        protected Consumable _consumable = Consumable.Count;

        /*** Functional methods ***/
        public IConsumableHardConversion()
        {
        }

        public IConsumableHardConversion(Consumable consumable)
        {
            _consumable = consumable;
        }

        public virtual bool GetHardCurrencyConvertedPrice(float amountToConvert, ref float convertedPrice)
        {
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            // The runtime-type check above guarantees this cast is not null.
            IConsumableHardConversion itemConversion = obj as IConsumableHardConversion;
            if (_consumable != itemConversion._consumable)
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
