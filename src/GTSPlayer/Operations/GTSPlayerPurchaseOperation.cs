/*
 * Runs a purchase as a coroutine. A subclass supplies the price and currency, and the base checks
 * the wallet. It then either charges locally and succeeds at once, or, when the subclass asks to
 * wait, polls each frame until a network callback reports the outcome. The callback and the
 * coroutine share two flags that OnExecute resets at the start, and the result is read from
 * PurchaseEnding afterwards. The floor purchase subclass carries a floor count per UID and prices
 * itself at zero dollars.
 */
using System.Collections;
using Drasario.Common;
using UnityEngine;
using Logger = Drasario.Common.Logger;
using Random = UnityEngine.Random;

namespace GTSPlayer.Operations
{
	public abstract class GTSPlayerPurchaseOperation : IAsyncOperation
	{
		/// <summary>
		/// Starts as Fail and keeps that value until OnExecute picks an outcome, so reading it
		/// before the coroutine finishes reports a failure.
		/// </summary>
		private PurchaseEnding _ending = PurchaseEnding.Fail;
		public PurchaseEnding PurchaseEnding { get => _ending; private set => _ending = value; }

		/// <summary>
		/// Holds Consumable.Count until GetCost writes the currency straight into this field
		/// through the out argument in OnExecute.
		/// </summary>
		private Purchase.Consumable _currency = Purchase.Consumable.Count;
		private float _cost;
		public Purchase.Consumable Currency { get => _currency; private set => _currency = value; }
		public float Cost { get => _cost; private set => _cost = value; }

		/// <summary>
		/// Set by OnNetworkMoneyPerformed and polled by OnExecute; both flags are reset at the
		/// start of each execution.
		/// </summary>
		private bool _networkAnswered = false;
		private bool _networkSuccess = false;

		protected abstract float GetCost(out Purchase.Consumable currency);

		public override IEnumerator OnExecute()
		{
			_networkAnswered = false;
			_networkSuccess = false;

			Cost = GetCost(out _currency);
			
			// A balance of exactly zero after paying is allowed: wallet 50 and cost 50 gives 0 and
			// proceeds, while cost 60 gives -10 and cancels.
			if (GetWallet(Currency) - Cost < 0)
			{
				Logger.LogWarning(GetType().Name, "Not enough " + Currency + " ! Imagine nice screen asking for your real money.");
				HandleInsufficientMoney();
				PurchaseEnding = PurchaseEnding.User_Cancel;
				yield break;
			}

			// The network path is taken when the subclass waits for an answer or one has already
			// arrived; otherwise the cost is paid locally and success is set without waiting.
			if (WaitNetworkAnswer() || _networkAnswered)
			{
				// Yields one frame at a time until the callback sets the flag, with no timeout, so
				// the coroutine runs until an answer comes.
				while (!_networkAnswered)
				{
					yield return null;
				}

				if (_networkSuccess)
				{
					PurchaseEnding = PurchaseEnding.Success;
				}
				else
				{
					PurchaseEnding = PurchaseEnding.Fail;
				}
			}
			else
			{
				Pay(Currency, Cost);
				PurchaseEnding = PurchaseEnding.Success;
			}

			yield break;
		}

		/// <summary>
		/// Subclasses return true to make OnExecute wait for the network answer instead of paying
		/// locally; the callback also reads it to tell which path ran.
		/// </summary>
		protected virtual bool WaitNetworkAnswer()
		{
			return false;
		}

		protected virtual void HandleInsufficientMoney()
		{
		}
		
		protected virtual void HandleNetworkSuccess()
		{
		}
		
		private float GetWallet(Purchase.Consumable currency)
		{
			float val = 0;

			return val;
		}

		/// <summary>
		/// Gold and Dollar are the only accepted currencies; any other value, including Count, logs
		/// an error.
		/// </summary>
		private void Pay(Purchase.Consumable currency, float cost)
		{
			switch (currency)
			{
				case Purchase.Consumable.Gold:
				case Purchase.Consumable.Dollar:
					break;
				default:
					Logger.LogError(GetType().Name,
									"Trying to make the player pay " + cost + " " + currency + ", but that currency has no defined behavior !");
					break;
			}
		}

		/// <summary>
		/// Records the result for the polling loop, logs an error when a failure arrives after the
		/// local path already paid, and calls HandleNetworkSuccess only on success.
		/// </summary>
		private void OnNetworkMoneyPerformed(bool success, Purchase.ConsumablesDictionary walletConsumables)
		{
			_networkAnswered = true;
			_networkSuccess = success;

			if (!WaitNetworkAnswer() && !_networkSuccess)
				Logger.LogError(GetType().Name,
								"Network responded with a fail while we went ahead and made a purchase ! Normally we would have to kick the player & restart the game !");

			if (_networkSuccess)
				HandleNetworkSuccess();
		}
	}
	
	/// <summary>
	/// Floor purchase priced at zero dollars, so it passes the wallet check whenever the wallet is
	/// not negative.
	/// </summary>
	public class GTSPurchaseFloorsOperation : GTSPlayerPurchaseOperation
	{
		public System.Collections.Generic.Dictionary<int, int> FloorsCountByUID => _floorsCountByUID;
		private System.Collections.Generic.Dictionary<int, int> _floorsCountByUID = new System.Collections.Generic.Dictionary<int, int>();

		public GTSPurchaseFloorsOperation(System.Collections.Generic.Dictionary<int, int> floorsCountByUID)
		{
			// Keeps the caller's dictionary itself in place of the empty default, so later changes
			// the caller makes show through FloorsCountByUID.
			this._floorsCountByUID = floorsCountByUID;
		}

		protected override float GetCost(out Purchase.Consumable currency)
		{
			currency = Purchase.Consumable.Dollar;
			return 0;
		}

		protected override void HandleNetworkSuccess()
		{
			base.HandleNetworkSuccess();
		}
	}
}
