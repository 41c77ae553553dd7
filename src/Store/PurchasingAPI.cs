/*
 * Facade over a purchasing backend: every member forwards to an IPurchasingAPI, which the
 * constructor always creates as the local implementation.
 */
using System;
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Purchase;

using Purchase;
using Store.Internal;
using Store.Internal.Local;

namespace Store
{
	public class PurchasingAPI
	{
		/// <summary>
		/// Lifecycle of the backend; the local backend starts in Created and moves to Initialized
		/// in Initialize.
		/// </summary>
		public enum State
		{
			Created,
			Initialized,
			Failed,
		}

		private IPurchasingAPI _internalAPI;

		public State APIState
		{
			// The state lives in the backend, so setting it here changes what the backend reports.
			get => _internalAPI.APIState;
			set => _internalAPI.APIState = value;
		}

		public bool DebugMode => _internalAPI.DebugMode;

		public PurchasingAPI()
		{
			_internalAPI = new Store.Internal.Local.PurchasingAPI_Local();
		}

		public void Initialize(IList<StoreDescription> items, Action initializedCallback, bool debugMode)
		{
			_internalAPI.Initialize(items, initializedCallback, debugMode);
		}

		public void Purchase(IGTSStoreItem item, string payload, Action<PurchaseResult, string, string> callback)
		{
			_internalAPI.Purchase(item, payload, callback);
		}

		public IProduct GetProduct(StoreDescription item)
		{
			return _internalAPI.GetProduct(item);
		}
	}
}
