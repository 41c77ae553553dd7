/*
 * A reward made of one GCU3Currency value (type and amount). It joins the reward visitor scheme
 * through Accept, which passes itself to IRewardVisitor.Visit. Equality and hashing both rest on
 * the currency alone.
 */
using System.Collections.Generic;
using Drasario.GCU3.Game;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A currency reward.
    /// </summary>
    public sealed class CurrencyReward : IReward
    {
		[DtdSerializeField]
        [Tooltip("Currency type and amount gained")]
		GCU3Currency _currency;

		//////////////////////////////
        
        public GCU3Currency Currency => _currency;

		//////////////////////////////

        public CurrencyReward(GCU3Currency currency)
        {
			_currency = currency;
		}

        /// <summary>
        /// Starts from a default-constructed currency, so the field is set even when no value is
        /// given.
        /// </summary>
        public CurrencyReward()
        {
            _currency = new GCU3Currency();
        }

        public void Accept(IRewardVisitor rewardVisitor)
        {
            rewardVisitor.Visit(this);
		}

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type. Since the class is sealed, the cast that follows
            // always succeeds once this check passes.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = obj as CurrencyReward;
            if (other == null)
            {
                return false;
            }

            // Equality uses GCU3Currency's == operator on the two currencies.
            return _currency == other.Currency;
        }

        /// <summary>
        /// The hash is taken from the currency, matching Equals, so equal rewards hash alike
        /// in hashed collections.
        /// </summary>
        public override int GetHashCode() => EqualityComparer<GCU3Currency>.Default.GetHashCode(_currency);
    }
}
