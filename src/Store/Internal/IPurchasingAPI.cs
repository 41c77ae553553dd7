/*
 * A purchasing backend. Initialize takes store descriptions, a completion callback and a debug
 * flag. Purchase then reports a PurchaseResult and two strings through its callback, and
 * GetProduct looks up a single description.
 */
using System;
using System.Collections.Generic;

namespace Store.Internal
{
    public interface IPurchasingAPI
    {
        PurchasingAPI.State APIState { get; set; }
        bool DebugMode { get; }
        void Initialize(IList<global::Purchase.StoreDescription> items, Action initializedCallback, bool debugMode);
        void Purchase(IGTSStoreItem item, string payload, Action<PurchaseResult, string, string> callback);
        IProduct GetProduct(global::Purchase.StoreDescription item);
    }
}
