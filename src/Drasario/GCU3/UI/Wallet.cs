/*
 * Shows the player's currency amounts and free engineer count, kept in step with save data and the
 * engineers module. The first instance registers itself as a static singleton. Initialize runs
 * once a game mode is active, from Start, OnEnable or the GameModeStarted event; it calls
 * Unsubscribe first, then subscribes to wallet and engineer events that push new values into the
 * elements. Other code can hold updates back with preventer objects and add volatile amounts, and
 * the start of game mode loading clears both.
 */
using UnityEngine;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.CoreUI;
using Drasario.Common;
using Drasario.GCU3.Save;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using System.Collections.Generic;
using TMPro;
using Drasario.GCU3.Tools;

namespace Drasario.GCU3.UI
{
	public class Wallet : MonoBehaviour
	{
		#region Editor API

		[SerializeField]
		private List<WalletCurrencyElement> _walletCurrencyElementList = new List<WalletCurrencyElement>();

		[SerializeField]
		private WalletEngineerElement _walletEngineerElement = default;

		#endregion Editor API

		#region Members

		/// <summary>
		/// Set by the first Awake and cleared only when that same object is destroyed; a later
		/// duplicate logs an error and is not registered.
		/// </summary>
		private static Wallet _instance = null;
		/// <summary>
		/// Objects whose events are currently subscribed; Unsubscribe detaches from each one and
		/// sets it back to null.
		/// </summary>
		private GCU3WalletSaveData _walletSaveData = null;
		private GCU3OwnedEngineersSaveData _ownedEngineersSaveData = null;
		private EngineersAssignementGamemodeModule _engineersGamemodeModule = null;

		#endregion Members

		#region Unity API

		protected void OnDestroy()
		{
			if (ReferenceEquals(_instance, this))
			{
				_instance = null;
			}

			// Data events from Initialize are removed here, and the manager events from Start only
			// while GameModeManager still exists.
			Unsubscribe();

			if (GameModeManager.HasInstance)
			{
				GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
				GameModeManager.Instance.GameModeLoadingStarted -= OnGameModeLoadingStarted;
			}
		}

		protected void Awake()
		{
			if (_instance != null)
			{
				// Only the static registration is skipped: the duplicate's Start still subscribes
				// and initializes.
				IDrasarioLogger.LogError<GCU3Tags.UI>("Can't have multiple instance of Wallet");
				return;
			}

			_instance = this;
		}

		protected void Start()
		{
			GameModeManager gameModeManager = GameModeManager.Instance;
			// With a mode already active, initialize now; otherwise wait for GameModeStarted,
			// whose handler removes itself before initializing.
			if (gameModeManager.CurrentGameMode != null
				&& gameModeManager.CurrentGameMode.CurrentState == IGameMode.State.Active)
			{
				Initialize();
			}
			else
			{
				gameModeManager.GameModeStarted += OnGameModeStarted;
			}

			// Registered in both cases, so volatile values and preventers are reset whenever a new
			// mode starts loading.
			gameModeManager.GameModeLoadingStarted += OnGameModeLoadingStarted;
		}

		private void OnEnable()
		{
			// Unity runs OnEnable before Start, so on first activation Initialize can run twice;
			// the Unsubscribe at its start keeps handlers from being added twice.
			if (GameModeManager.HasInstance
				&& GameModeManager.Instance.CurrentGameMode != null
				&& GameModeManager.Instance.CurrentGameMode.CurrentState == IGameMode.State.Active)
			{
				Initialize();
			}
		}

		/// <summary>
		/// Removes the handlers that Initialize subscribed, so a second Initialize does not add
		/// them twice.
		/// </summary>
		private void Unsubscribe()
		{
			if (_walletSaveData != null)
			{
				_walletSaveData.CurrencyModified -= OnCurrencyModified;
				_walletSaveData = null;
			}

			if (_ownedEngineersSaveData != null)
			{
				_ownedEngineersSaveData.NewEngineerAcquired -= UpdateWalletEngineerElement;
				_ownedEngineersSaveData = null;
			}

			if (_engineersGamemodeModule != null)
			{
				_engineersGamemodeModule.EngineerAssigned -= OnEngineerAssigned;
				_engineersGamemodeModule.AllEngineersRemoved -= UpdateWalletEngineerElement;
				_engineersGamemodeModule = null;
			}
		}

		private void OnGameModeStarted(IGameMode gameMode)
		{
			GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
			Initialize();
		}

		private void Initialize()
		{
			var gcu3SaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
			//---

			Unsubscribe();

			_walletSaveData = gcu3SaveModule.PlayerSaveData.Wallet;
			_walletSaveData.CurrencyModified += OnCurrencyModified;

			// The engineer text gets the inspector prefix, then the staff icon and a space, before
			// the number.
			_walletEngineerElement.TextIncrementableValue.TextIncrementAnimation.SetPrefix($"{_walletEngineerElement.TextPrefix}{GCU3TextIcon.STAFF} ");
			for (int i = _walletCurrencyElementList.Count, j = 0; j < i; j++)
			{
				var walletCurrencyElement = _walletCurrencyElementList[j];
				// A currency with no icon keeps whatever prefix its animation already had.
				if (GCU3TextIcon.TryGetTextIconString(walletCurrencyElement.CurrencyTypeUniqueId, true, out string textIconForCurrency))
				{
					walletCurrencyElement.TextIncrementableValue?.TextIncrementAnimation?.SetPrefix($"{textIconForCurrency} ");
				}

				if (!_walletSaveData.TryGetCurrency(walletCurrencyElement.CurrencyTypeUniqueId, out GCU3Currency currency))
				{
					walletCurrencyElement.TextIncrementableValue.SetValue(0);
				}
				else
				{
					walletCurrencyElement.TextIncrementableValue.SetValue(currency.Credits);
				}

				// An element is shown only for a positive amount, so zero or negative balances
				// start hidden.
				if (currency.Credits > 0)
				{
					walletCurrencyElement.gameObject.SetActive(true);
				}
				else
				{
					walletCurrencyElement.gameObject.SetActive(false);
				}

				walletCurrencyElement.TextIncrementableValue?.UpdateUIIfPossible();
			}

			// Without an engineers module the engineer element is hidden and no engineer events
			// are subscribed; the currency setup above stays in place.
			if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _engineersGamemodeModule))
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no [EngineersGamemodeModule] in the gamemode !");
				_walletEngineerElement.gameObject.SetActive(false);

				return;
			}

			_walletEngineerElement.gameObject.SetActive(true);
			_ownedEngineersSaveData = gcu3SaveModule.PlayerSaveData.OwnedEngineers;
			_ownedEngineersSaveData.NewEngineerAcquired += UpdateWalletEngineerElement;
			_engineersGamemodeModule.EngineerAssigned += OnEngineerAssigned;
			_engineersGamemodeModule.AllEngineersRemoved += UpdateWalletEngineerElement;
			UpdateWalletEngineerElement();
		}

		private void UpdateWalletEngineerElement()
		{
			if (_engineersGamemodeModule == null)
			{
				return;
			}

			// The count is free engineers from the module, refreshed when an engineer is acquired
			// or assigned and when all are removed.
			int numAvailableEngineers = _engineersGamemodeModule.GetAllFreeEngineers().Count;
			_walletEngineerElement.gameObject.SetActive(true);
			_walletEngineerElement.TextIncrementableValue.SetValue(numAvailableEngineers);
			_walletEngineerElement.TextIncrementableValue.UpdateUIIfPossible();
		}

		private void OnEngineerAssigned(UniqueId engineerUID, UniqueId buildingBlueprintUID)
		{
			UpdateWalletEngineerElement();
		}

		private void OnGameModeLoadingStarted(GameModeInfo gameModeInfo)
		{
			for (int i = _walletCurrencyElementList.Count, j = 0; j < i; j++)
			{
				var walletCurrencyElement = _walletCurrencyElementList[j];
				// Drops every preventer and volatile amount on the currency elements; the engineer
				// element is not reset here.
				walletCurrencyElement?.TextIncrementableValue.ClearPreventer();
				walletCurrencyElement?.TextIncrementableValue.ClearVolatileValue();
			}
		}

		#endregion Unity API

		#region Event

		private void OnCurrencyModified(GCU3Currency currency)
		{
			// Currencies that have no matching element are ignored.
			if (!TryGetWalletCurrencyElement(currency.CurrencyTypeId, out WalletCurrencyElement walletCurrencyElement))
			{
				return;
			}

			// A positive amount reveals the element, but a drop to zero does not hide it; hiding
			// only happens in Initialize.
			if (currency.Credits > 0)
			{
				walletCurrencyElement.gameObject.SetActive(true);
			}
			walletCurrencyElement.TextIncrementableValue.SetValue(currency.Credits);
		}

		#endregion Event

		#region Public API

		/// <summary>
		/// The same object is handed to every currency element's value; the engineer count has its
		/// own pair of preventer methods.
		/// </summary>
		public void AddUpdateCurrencyPreventer(object obj)
		{
			for (int i = _walletCurrencyElementList.Count, j =0; j < i; j++)
			{
				_walletCurrencyElementList[j].TextIncrementableValue.AddUpdatePreventer(obj);
			}
		}

		public void RemoveUpdateCurrencyPreventer(object obj, bool allowAnimation = true)
		{
			for (int i = _walletCurrencyElementList.Count, j = 0; j < i; j++)
			{
				_walletCurrencyElementList[j]?.TextIncrementableValue?.RemoveUpdatePreventer(obj, allowAnimation);
			}
		}

		public void AddUpdateEngineersPreventer(object obj)
		{
			_walletEngineerElement?.TextIncrementableValue?.AddUpdatePreventer(obj);
		}

		public void RemoveUpdateEngineersPreventer(object obj, bool allowAnimation = true)
		{
			_walletEngineerElement?.TextIncrementableValue?.RemoveUpdatePreventer(obj, allowAnimation);
		}

		/// <summary>
		/// Each entry's credits are added as a volatile value to the element of the same currency
		/// type and shown at once; entries with no element are skipped, and a repeated entry adds
		/// twice.
		/// </summary>
		public void AddCurrencyVolatileValues(in IReadOnlyList<GCU3Currency> currenciesList)
		{
			for (int i = currenciesList.Count, j = 0; j < i; j++)
			{
				var totalCurrency = currenciesList[j];
				if (TryGetWalletCurrencyElement(totalCurrency.CurrencyTypeId, out WalletCurrencyElement walletCurrencyElement))
				{
					walletCurrencyElement?.TextIncrementableValue?.AddVolatileValue(totalCurrency.Credits);
					walletCurrencyElement?.TextIncrementableValue?.UpdateUIIfPossible();
				}
			}
		}

		/// <summary>
		/// Removes volatile values from every element and refreshes the display, unlike the
		/// loading-time reset, which does not refresh.
		/// </summary>
		public void ClearCurrencyVolatileValues()
		{
			for (int i = _walletCurrencyElementList.Count, j = 0; j < i; j++)
			{
				var walletCurrencyElement = _walletCurrencyElementList[j];
				walletCurrencyElement?.TextIncrementableValue?.ClearVolatileValue();
				walletCurrencyElement?.TextIncrementableValue?.UpdateUIIfPossible();
			}
		}

		#endregion Public API

		#region Private API

		/// <summary>
		/// Linear search that returns the first element with the id, so if two elements share a
		/// currency type only the first is ever updated.
		/// </summary>
		private bool TryGetWalletCurrencyElement(in UniqueId currencyUniqueId, out WalletCurrencyElement walletCurrencyElement)
		{
			for (int i = _walletCurrencyElementList.Count, j = 0; j < i; j++)
			{
				var currentCurrency = _walletCurrencyElementList[j];
				if (currentCurrency.CurrencyTypeUniqueId == currencyUniqueId)
				{
					walletCurrencyElement = currentCurrency;
					return true;
				}
			}

			walletCurrencyElement = null;
			return false;
		}

		/// <summary>
		/// True only from the first Awake until that wallet is destroyed.
		/// </summary>
		public static bool HasInstance()
		{
			return _instance != null;
		}

		public static Wallet GetInstance()
		{
			return _instance;
		}

		#endregion Private API
	}
}
