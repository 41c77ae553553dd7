/*
 * Local purchasing backend. Initialize records the debug setting, marks the API initialized and
 * calls back at once, and every product request gets a new empty product.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Purchase;

using Purchase;

namespace Store.Internal.Local
{
    public class PurchasingAPI_Local : IPurchasingAPI
    {
        /// <summary>
        /// True until Initialize stores the caller's value.
        /// </summary>
        private bool _debugMode = true;
        private PurchasingAPI.State _state = PurchasingAPI.State.Created;

        public bool DebugMode => _debugMode;

        public PurchasingAPI.State APIState
        {
            get { return _state; }
            set { _state = value; }
        }

        public void Initialize(IList<StoreDescription> items, Action initializedCallback, bool debugMode)
        {
            // The item list is not read; the state becomes Initialized and the callback runs
            // synchronously before Initialize returns.
            _debugMode = debugMode;

            _state = PurchasingAPI.State.Initialized;

            if (initializedCallback != null)
            {
                initializedCallback();
            }
        }

        public IProduct GetProduct(StoreDescription item)
        {
            // Creates a new object per call, so two calls for the same item return different
            // instances.
            return new PurchasingAPIProduct_Local();
        }

        public void Purchase(IGTSStoreItem item, string payload, Action<PurchaseResult, string, string> callback)
        {
        }

        private void OnRewards(bool success, List<RewardList> rewards)
        {
        }
    }
}
