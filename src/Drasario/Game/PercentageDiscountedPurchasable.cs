/*
 * Purchasable that presents another purchasable at a percentage discount. After the base resolves
 * the wrappee, OnPostDeserialize computes the discounted currencies once, and Currencies returns
 * that cached list. OriginalCurrencies reads the wrappee's list live, and the name is rebuilt on
 * every access.
 */
using System.Collections.Generic;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.Game
{
    public class PercentageDiscountedPurchasable : IInGamePurchasableDecorator
    {
        [DtdSerializeField]
        private int _discountPercentage = default;

        /// <summary>
        /// Null until OnPostDeserialize runs.
        /// </summary>
        private List<IInGameCurrency> _discountedCurrencies = null;
        
        public override string Name
        {
            get { return ComputeName(); }
        }
        
        public override List<IInGameCurrency> Currencies
        {
            get { return this._discountedCurrencies; }
        }
        
        public List<IInGameCurrency> OriginalCurrencies
        {
            get { return this.Wrappee.Currencies; }
        }
        
        /// <summary>
        /// Discount in percent; for a 25% discount, this is 25 (not 0.25!)
        /// </summary>
        public int DiscountPercentage
        {
            get { return this._discountPercentage; }
        }

        /// <summary>
        /// Discount as a ratio.
        /// If the DiscountPercentage is 25, the DiscountRatio is 0.25
        /// </summary>
        public float DiscountRatio
        {
            get { return this._discountPercentage / 100f; }
        }

        public override string ToString()
        {
            return ComputeName() ?? "";
        }
        
        private string ComputeName()
        {
            // With no wrappee, the name reports the missing link instead of throwing.
            if (Wrappee == null) return "PercentageDiscountedPurchasable " + this.UniqueId + " can't find wrapee";
            return $"Discount of {this._discountPercentage}% of {Wrappee.Name}";
        }

        
        public override void OnPostDeserialize(ICatalog catalog)
        {
            // Must run first so Wrappee is set before its currencies are read.
            base.OnPostDeserialize(catalog);
            this._discountedCurrencies = new List<IInGameCurrency>(Wrappee.Currencies.Count);
            // A discount of 25 gives a factor of 1 - 0.25 = 0.75, which MultiplyBy applies to each
            // currency; a discount of 100 gives 0.
            float discountFactor = 1 - this._discountPercentage / 100f;
            foreach (IInGameCurrency gameCurrency  in Wrappee.Currencies)
            {
                this._discountedCurrencies.Add(gameCurrency.MultiplyBy(discountFactor));
            }
        }
        
    }
    
    
    
}
