/*
 * Mirrors the player's owned passives from save data into runtime lists: one list of all passives,
 * plus separate lists of value-modifier passives and unlock passives. OnGameModePreStart loads the
 * save data and PassiveCatalog, adds every owned id, then subscribes to the save's acquire and
 * remove events to keep the lists in step. If either the save data or the catalog is missing it
 * logs and returns before calling the base, and the lists stay empty. GetValueModifierToApply and
 * IsTargetUnlocked query the typed lists, and Delete unsubscribes.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using System.Collections.Generic;
using System.Linq;

namespace Drasario.GCU3.GameModes
{
	// ====================================================================== //
	public class PassivesGamemodeModule : IGameModeModule
	{
		private GCU3OwnedPassivesSaveData _passiveSaveData = null;

		/// <summary>
		/// Returns the live list itself; it becomes null after Delete.
		/// </summary>
		public List<IPassive> AllRuntimePassives { get { return _allRuntimePassives; } }
		private List<IPassive> _allRuntimePassives = new List<IPassive>();

		/// <summary>
		/// Filled alongside _allRuntimePassives for passives whose type is ValueModifier;
		/// GetValueModifierToApply sums over it.
		/// </summary>
		private List<IValueModifierPassive> _valueModifierPassiveList = new List<IValueModifierPassive>();

		/// <summary>
		/// Filled alongside _allRuntimePassives for passives whose type is Unlock; IsTargetUnlocked
		/// checks it.
		/// </summary>
		private List<IUnlockPassive> _unlockPassiveList = new List<IUnlockPassive>();

		private PassiveCatalog _passiveCatalog;

		// ====================================================================== //
		public PassivesGamemodeModule(IGameMode gameMode) : base(gameMode)
		{

		}
		// ====================================================================== //
		public override void OnGameModePreStart( ref QueuedAsyncOperations gameModeRequiredOperations )
		{
			_passiveSaveData = GetOwnedPassivesSaveDataOfCurrentCountry();

			if(_passiveSaveData == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>($"Can't find the [{nameof(GCU3OwnedPassivesSaveData)}] !");
				return;
			}

			_passiveCatalog = DatabaseManager.Instance.GetCatalog<PassiveCatalog>();

			if (_passiveCatalog == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>($"The is no [{nameof(PassiveCatalog)}] in the {nameof(DatabaseManager)} !");
				return;
			}

			// Ids are added in save order; an unknown id, a missing passive or a duplicate is
			// logged and skipped.
			foreach (UniqueId passiveDescriptionId in _passiveSaveData.OwnedPassives)
			{
				AddPassiveToRuntimeList(passiveDescriptionId);
			}

			// Subscribed only after the initial fill, so passives already owned are not added a
			// second time by these events.
			_passiveSaveData.NewPassiveAcquired += OnNewPassiveUnlockInSave;
			_passiveSaveData.RemovePassiveEvent += OnRemovePassiveInSave;
			
			base.OnGameModePreStart(ref gameModeRequiredOperations);
		}
		// ====================================================================== //
		public override void Delete()
		{
			if (_allRuntimePassives != null)
			{
				_allRuntimePassives.Clear();
				_allRuntimePassives = null;
			}

			if (_passiveSaveData != null)
			{
				// Unsubscribing stops the save data from calling handlers that would use the
				// nulled lists and catalog.
				_passiveSaveData.NewPassiveAcquired -= OnNewPassiveUnlockInSave;
				_passiveSaveData.RemovePassiveEvent -= OnRemovePassiveInSave;
				_passiveSaveData = null;
			}

			_passiveCatalog = null;
			
			base.Delete();
		}
		// ====================================================================== //
		private void OnNewPassiveUnlockInSave( UniqueId passiveDescriptionId )
		{
			AddPassiveToRuntimeList(passiveDescriptionId);
		}
		// ====================================================================== //
		private void OnRemovePassiveInSave( UniqueId passiveDescriptionId )
		{
			PassiveDescription wantedPassiveDescription = _passiveCatalog.GetDescription(passiveDescriptionId);

			// Linear search by reference against the description's passive; stops after the first
			// match.
			for (int i = 0; i < _allRuntimePassives.Count; i++)
			{
				IPassive pass = _allRuntimePassives[i];

				if(wantedPassiveDescription.Passive == pass)
				{
					IDrasarioLogger.Log<GCU3Tags.Passives>($"Passive remove ! [{passiveDescriptionId}]");
					_allRuntimePassives.Remove(pass);

					// Uses the same type switch as AddPassiveToRuntimeList so the typed lists stay
					// in step with the full list.
					switch (wantedPassiveDescription.Passive.GetPassiveType())
					{
						case PassiveType.ValueModifier:
							_valueModifierPassiveList.Remove(wantedPassiveDescription.Passive as IValueModifierPassive);
							break;
						case PassiveType.Unlock:
							_unlockPassiveList.Remove(wantedPassiveDescription.Passive as IUnlockPassive);
							break;
						case PassiveType.None:
							IDrasarioLogger.LogError<GCU3Tags.Passives>($"This passive don't have any type ! [{passiveDescriptionId}]");
							break;
					}

					return;
				}
			}
		}
		// ====================================================================== //
		private void AddPassiveToRuntimeList( UniqueId passiveDescriptionId )
		{
			PassiveDescription description = _passiveCatalog.GetDescription(passiveDescriptionId);

			if (description == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>($"Can't find a [{nameof(PassiveDescription)}] from the id [{passiveDescriptionId}] ! Your save is probably corrupted...");
				return;
			}

			if (description.Passive == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>($"This [{nameof(PassiveDescription)}] [{passiveDescriptionId}] don't have an associated {nameof(IPassive)} ! Please check the catalog...");
				return;
			}

			// Prevents the same passive from being counted twice in the modifier sum or the unlock
			// checks.
			if (_allRuntimePassives.Contains(description.Passive))
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>($"This [{nameof(PassiveDescription)}] [{passiveDescriptionId}] is already in the runtime list.");
				return;
			}

			IDrasarioLogger.Log<GCU3Tags.Passives>($"New passive unlock ! [{passiveDescriptionId}]");
			_allRuntimePassives.Add(description.Passive);

			switch (description.Passive.GetPassiveType())
			{
				case PassiveType.ValueModifier:
					_valueModifierPassiveList.Add(description.Passive as IValueModifierPassive);
					break;
				case PassiveType.Unlock:
					_unlockPassiveList.Add(description.Passive as IUnlockPassive);
					break;
				case PassiveType.None:
					IDrasarioLogger.LogError<GCU3Tags.Passives>($"This passive don't have any type ! [{passiveDescriptionId}]");
					break;
			}
		}
		// ====================================================================== //
		private GCU3OwnedPassivesSaveData GetOwnedPassivesSaveDataOfCurrentCountry()
		{
			GCU3PlayerSaveModule playerSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();

			// Resolves to UniqueId.Invalid when the game mode data is not ICountryGameModeData.
			UniqueId countryId = (GameMode.Data as ICountryGameModeData)?.CountryId ?? UniqueId.Invalid;

			if (countryId == UniqueId.Invalid)
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>("This gamemode has no Country !");
				return null;
			}

			// The country description and configuration are only checked for existence; the data
			// returned below is the player-wide passives save data.
			if (!IBuildableCatalog<CountryCatalog, CountryCatalogData, CountryDescription>.TryRetrieveDescription(in countryId, out CountryDescription countryDescription))
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no {nameof(CountryDescription)} associated with this id [{countryId}] !");
				return null;
			}

			if (!IConfigurationBuildableCatalog<CountryCatalog, CountryCatalogData, CountryDescription, CountryConfigurationDescription>.TryRetrieveConfiguration(out CountryConfigurationDescription countryConfiguration))
			{
				IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no {nameof(CountryConfigurationDescription)} !");
				return null;
			}

			return playerSaveModule.PlayerSaveData.PassivesSaveData;
		}
		// ====================================================================== //
		public int GetValueModifierToApply( int currentValue, object optionalObject = null )
		{
			// Returns a delta to add, not the new value. Example: modifiers returning +5 and -2
			// give 3, and an empty list gives 0.
			int sum = 0;

			foreach (IValueModifierPassive modifier in _valueModifierPassiveList)
			{
				sum += modifier.GetFlatModification(currentValue, optionalObject);
			}

			return sum;
		}
		// ====================================================================== //
		public bool IsTargetUnlocked( object objectTargeted )
		{
			// True as soon as any unlock passive accepts the target; an empty list gives false.
			foreach(IUnlockPassive unlockPassive in _unlockPassiveList)
			{
				if(unlockPassive.IsUnlocked(objectTargeted)) 
				{ 
					return true; 
				}
			}

			return false;
		}
	}
}
