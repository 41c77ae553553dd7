/*
 * Bundles what one purchase needs: the purchasable, a quantity, an instant-purchase flag, modifier
 * inputs keyed by ModifierInputType and a list of extra data objects. The constructor stores the
 * count both as a field and as the ItemCount modifier input. It then appends the caller's custom
 * data, followed by any objects registered in the static table under the item's id. The Add
 * methods return the same instance, so calls can be chained.
 */
namespace Purchase
{
    using System.Collections.Generic;
    using Drasario.Core.Purchase;
    using Drasario.Serialization;

    public class GTSPurchaseContext
    {
        protected virtual bool OnlyConsiderDoneContextsForPrices => false;

        // Attributes
        private static Dictionary<string, HashSet<object>> _globalCustomData;
        private int _count = 1;
        private IPurchasable _purchasable;
        private Dictionary<ModifierInputType, float> _modifierInputs;
        private bool _instantPurchase;
        private List<object> _customData;
        
        // Constructors

        /// <summary>
        /// Constructor to use to create a PurchaseContext from a purchase and its quantity
        /// </summary>
        public GTSPurchaseContext(IPurchasable purchasable , int count , bool instantPurchase, params object[] customData)
        {
            _purchasable = purchasable;
            _count = count;
            _instantPurchase = instantPurchase;
            AddModifierInput(ModifierInputType.ItemCount, count);
            for (int i = 0; i < customData.Length; ++i)
            {
                AddCustomData(customData[i]);
            }
            var itemId = purchasable.GetItemId();
            if (_globalCustomData != null && _globalCustomData.ContainsKey(itemId))
            {
                foreach (var obj in _globalCustomData[itemId])
                {
                    AddCustomData(obj);
                }
            }
        }

        /// <summary>
        /// The dictionary is created on first use. Writing by key means a second call with the same
        /// input type replaces the earlier value.
        /// </summary>
        public GTSPurchaseContext AddModifierInput(ModifierInputType inputType, float inputValue)
        {
            if (_modifierInputs == null)
            {
                _modifierInputs = new Dictionary<ModifierInputType, float>();
            }
            _modifierInputs[inputType] = inputValue;
            return this;
        }

        /// <summary>
        /// Null values are skipped and the list is created on the first non-null item. Duplicates
        /// are kept in call order.
        /// </summary>
        public GTSPurchaseContext AddCustomData(object customData)
        {
            if(customData != null)
            {
                if (_customData == null)
                {
                    _customData = new List<object>();
                }
                _customData.Add(customData);
            }
            return this;
        }

        private static bool _noWaitingTime = false;

        public virtual string GenerateContext()
        {
            return string.Empty;
        }
    }
}
