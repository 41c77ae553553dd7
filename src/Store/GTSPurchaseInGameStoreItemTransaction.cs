/*
 * Transaction for buying an in-game store item. The constructor accepts the context and callback
 * only when the item is an in-game item with a purchasable. Execute logs an error and reports
 * failure with the item id.
 */
using System;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Purchase;

using GTSProfile;
using Purchase;


namespace Store
{
	public class GTSPurchaseInGameStoreItemTransaction 
	{
		private Action<PurchaseResult, string> _callback;
		private GTSPurchaseContextStore _context = null;

		public GTSPurchaseInGameStoreItemTransaction(GTSPurchaseContextStore context, Action<PurchaseResult, string> callback)
		{
			// Rejected input leaves both fields null. The context itself must not be null, or this
			// first check throws.
			if (context.StoreItem != null && context.StoreItem.StoreType == GTSStoreType.InGame && context.StoreItem.Purchasable != null)
			{
				_context = context;
				_callback = callback;

				return;
			}

			Logger.LogError(GetType().Name, "You can only purchase in game store items with this transaction and purchasable must not be null.");
		}

		// Execute
		public void Execute()
		{
			Logger.LogError(GetType().Name, "An error has occurred during the transaction. Purchase is canceled.");

			// _callback is set only together with _context, so a rejected transaction reports
			// nothing and never reads the null context.
			if (_callback != null)
			{
				_callback(PurchaseResult.Fail, _context.StoreItem.Id);
			}
		}
	}
}
