/*
 * Value type pairing a credit amount with the id of its CurrencyType. It is serialized both by
 * Unity and by ISerializer, and it formats through GCU3StringFormattingHelper. Arithmetic and
 * comparison operators expect both operands to share a currency id. On a mismatch they log an
 * error: + and - then return zero credits of the left operand's type, and every comparison returns
 * false. Multiplication by a factor floors the result to whole credits.
 */
namespace Drasario.GCU3.Game
{
    using System;
    using System.Collections.Generic;
    using Common;
    using Core;
    using Drasario.Game;
    using Serialization;
    using Tools;
    using UnityEngine;

    [Serializable]
    public struct GCU3Currency : ISerializable, IEquatable<GCU3Currency>, IInGameCurrency
    {
        #region Exposed Properties

        public UniqueId CurrencyTypeId => _currencyTypeId;

        public int Credits => _credits;

        #endregion

        #region Constructors

        /// <summary>
        /// Credits come first here, then the currency id.
        /// </summary>
        public GCU3Currency(int credits, UniqueId currencyId)
        {
            _currencyTypeId = currencyId;
            _credits = credits;
        }

        #endregion

        #region Exposed Methods

        public string Format(CurrencyFormatStyle style, bool hasEnoughCreditStyle = true)
        {
            return GCU3StringFormattingHelper.FormatGCU3Currency(this, style, hasEnoughCreditStyle);
        }

        /// <summary>
        /// Same as the two-argument overload, with hasEnoughCreditStyle set to true.
        /// </summary>
        public string Format(CurrencyFormatStyle style)
        {
            return Format(style, true);
        }

        /// <summary>
        /// Goes through the * operator, so the result is floored: 10 credits times 0.25 gives 2.5,
        /// which becomes 2. The result is returned boxed as IInGameCurrency.
        /// </summary>
        public IInGameCurrency MultiplyBy(float factor)
        {
            return this * factor;
        }

        #endregion

        #region Interfaces implementation

        /// <summary>
        /// Equal only when both id and credits match. Unlike ==, a type mismatch just returns false
        /// without logging.
        /// </summary>
        public bool Equals(GCU3Currency other)
        {
            return _currencyTypeId == other._currencyTypeId && _credits == other._credits;
        }

        /// <summary>
        /// The id is written under "_cType" and then the credits under "C".
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.SerializeObject(ref _currencyTypeId, "_cType");
            serializer.Serialize(ref _credits, "C");
        }

        /// <summary>
        /// Falls back to the default value-type hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object other)
        {
            // Only a boxed GCU3Currency can be equal; any other runtime type, or null, gives
            // false.
            bool isEqual = other != null && other.GetType() == typeof(GCU3Currency) && Equals((GCU3Currency)other);
            return isEqual;
        }
        public override string ToString()
        {
            return $"Currencies : {_credits} Credits ({_currencyTypeId})";
        }

        #endregion

        #region Operators override

        /// <summary>
        /// True when every entry has zero credits, and also for an empty list. Currency ids are not
        /// checked, and negative amounts count as not free. Throws if the list is null, because
        /// foreach needs an instance.
        /// </summary>
        public static bool IsFree(List<GCU3Currency> currencies)
        {
            foreach (GCU3Currency currency in currencies)
            {
                if (currency.Credits != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A mismatch yields zero credits of the left operand's type instead of throwing.
        /// </summary>
        public static GCU3Currency operator +(GCU3Currency operandA, GCU3Currency operandB)
        {
            if (operandA.CurrencyTypeId != operandB.CurrencyTypeId)
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(GCU3Currency), "Incompatible currency types.");
                return new GCU3Currency(0, operandA.CurrencyTypeId);
            }

            return new GCU3Currency(operandA._credits + operandB._credits, operandA.CurrencyTypeId);
        }

        public static GCU3Currency operator -(GCU3Currency operandA, GCU3Currency operandB)
        {
            if (operandA.CurrencyTypeId != operandB.CurrencyTypeId)
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(GCU3Currency), "Incompatible currency types.");
                return new GCU3Currency(0, operandA.CurrencyTypeId);
            }

            return new GCU3Currency(operandA._credits - operandB._credits, operandA.CurrencyTypeId);
        }

        /// <summary>
        /// FloorToInt rounds toward negative infinity: -5 credits times 0.5 gives -2.5, which
        /// becomes -3. No id check is needed because only one currency is involved.
        /// </summary>
        public static GCU3Currency operator *(GCU3Currency operandA, float factor)
        {
            return new GCU3Currency(Mathf.FloorToInt(operandA._credits * factor), operandA.CurrencyTypeId);
        }

        public static bool operator ==(GCU3Currency operandA, GCU3Currency operandB)
        {
            if (operandA.CurrencyTypeId != operandB.CurrencyTypeId)
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(GCU3Currency), "Incompatible currency types.");
                return false;
            }

            return operandA.Equals(operandB);
        }

        /// <summary>
        /// On mismatched ids this also returns false, so two currencies of different types are
        /// neither == nor !=.
        /// </summary>
        public static bool operator !=(GCU3Currency operandA, GCU3Currency operandB)
        {
            if (operandA.CurrencyTypeId != operandB.CurrencyTypeId)
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(GCU3Currency), "Incompatible currency types.");
                return false;
            }

            return !operandA.Equals(operandB);
        }

        public static bool operator >(GCU3Currency operandA, GCU3Currency operandB)
        {
            if (operandA.CurrencyTypeId != operandB.CurrencyTypeId)
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(GCU3Currency), "Incompatible currency types.");
                return false;
            }

            return operandA._credits > operandB._credits;
        }

        /// <summary>
        /// Defined as not &gt;=, so for equal amounts (5 and 5) it returns false. A type mismatch
        /// is caught before the negation, which keeps the result false rather than true.
        /// </summary>
        public static bool operator <(GCU3Currency operandA, GCU3Currency operandB)
        {
            if (operandA.CurrencyTypeId != operandB.CurrencyTypeId)
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(GCU3Currency), "Incompatible currency types.");
                return false;
            }

            return !(operandA >= operandB);
        }

        public static bool operator >=(GCU3Currency operandA, GCU3Currency operandB)
        {
            if (operandA.CurrencyTypeId != operandB.CurrencyTypeId)
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(GCU3Currency), "Incompatible currency types.");
                return false;
            }

            return operandA._credits >= operandB._credits;
        }

        /// <summary>
        /// Defined as not &gt;, after the same mismatch check, so 5 &lt;= 5 is true.
        /// </summary>
        public static bool operator <=(GCU3Currency operandA, GCU3Currency operandB)
        {
            if (operandA.CurrencyTypeId != operandB.CurrencyTypeId)
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(GCU3Currency), "Incompatible currency types.");
                return false;
            }

            return !(operandA > operandB);
        }

        #endregion

        #region Protected and Private Fields

        /// <summary>
        /// The linker attribute ties this id to CurrencyType entries.
        /// </summary>
        [SerializeField, DtdSerializeField, UniqueIdLinker(typeof(CurrencyType))]
        private UniqueId _currencyTypeId;

        [SerializeField, DtdSerializeField]
        private int _credits;

        #endregion
    }
}
