/*
 * Matches store ownership against the player's save when the title screen starts, then grants or
 * revokes content through priority requests. Before the mode starts, the store service is queried
 * and the results are compared with the GUIDs recorded as displayed, filling a give list and a
 * remove list. When the mode starts, each GUID to give becomes its own request that rewards, saves
 * and shows a claim menu. All revoked GUIDs share one request that strips their vehicles and parts
 * from the save. The lists are only filled in OnGameModePreStart, so it must run before
 * OnGameModeStart.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.CarDealer;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.StoreCommon;
using Drasario.StoreContent;
using Drasario.GCU3.Save;
using FMODUnity;

namespace Drasario.GCU3.Game.Store
{
    public class StoreContentMenuModule : IGameModeUIModule<StoreContentItemClaimMenu>
    {
        private StoreContentModuleParameters _parameters;
        /// <summary>
        /// Completed by OnMenuHidden, so the reward task stays pending until the player closes the
        /// claim menu.
        /// </summary>
        private TaskCompletionSource<bool> _menuHiddenCompletionSource;

        /// <summary>
        /// Filled during the pre-start store evaluation and read in OnGameModeStart, one priority
        /// request per entry.
        /// </summary>
        private List<DrasarioGUID> _contentToGiveGUIDs = new List<DrasarioGUID>();
        /// <summary>
        /// GUIDs that are recorded as given but no longer owned; handled together in a single
        /// removal request.
        /// </summary>
        private List<DrasarioGUID> _contentToRemoveGUIDs = new List<DrasarioGUID>();

        public StoreContentMenuModule(IGameMode gameMode, StoreContentModuleParameters storeContentModuleParameters, bool preload) : base(gameMode, storeContentModuleParameters.StoreRewardMenuAsset, preload)
        {
            _parameters = storeContentModuleParameters;
        }

        /// <summary>
        /// Drops state and unsubscribes from the menu's hide event before base cleanup, so a late
        /// hide cannot call back into a deleted module.
        /// </summary>
        public override void Delete()
        {
            _parameters = null;

            _contentToGiveGUIDs?.Clear();
            _contentToGiveGUIDs = null;
            _contentToRemoveGUIDs?.Clear();
            _contentToRemoveGUIDs = null;

            if (this.PrefabInstance != null)
            {
                this.PrefabInstance.MenuHidden -= OnMenuHidden;
            }

            base.Delete();
        }

        /// <summary>
        /// Runs as a priority task for one GUID. With no matching reward, the GUID is still
        /// recorded as displayed, so it is not picked up as new content on the next evaluation.
        /// Both saves are awaited even if the first fails. The menu is shown only when both
        /// succeed, and the result becomes true only after the menu is hidden.
        /// </summary>
        private async Task<bool> GiveRewardsAndShowMenuWhenAuthorized(CancellationToken token, DrasarioGUID dlcGuid)
        {
            IStoreReward storeReward = _parameters.GetRewardByGuid(dlcGuid);

            if (storeReward == null)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.Store>($"No reward inside StoreReward with guid : {dlcGuid}");
                await UpdateDisplayedElementAndSave(dlcGuid);
                return false;
            }

            bool playerSaveTaskResult = await GiveStoreContentRewardAndSave(storeReward);
            bool playerDisplayedElementsResult = await UpdateDisplayedElementAndSave(dlcGuid);

            if (!playerSaveTaskResult || !playerDisplayedElementsResult)
            {
                return false;
            }

            await ShowStoreContentItemClaimMenu(storeReward);

            return true;
        }

        /// <summary>
        /// Lets a visitor write the reward into the player save data. Pending work is awaited
        /// before TrySave so everything it adds is in the saved state.
        /// </summary>
        private async Task<bool> GiveStoreContentRewardAndSave(IStoreReward storeReward)
        {
            GCU3PlayerSaveModule playerSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();

            CurrencyTypeDataMapper currencyTypeDataMapper =
                DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataMapper>();
            PlayerSaveDataRewarderVisitor playerSaveDataRewarderVisitor =
                new PlayerSaveDataRewarderVisitor(new PlayerSaveDataRewarderVisitorParameters(playerSaveModule.PlayerSaveData, currencyTypeDataMapper));
            storeReward.Reward.Accept(playerSaveDataRewarderVisitor);
            await playerSaveDataRewarderVisitor.ExecutePendingTasks();

            return await playerSaveModule.TrySave();
        }

        /// <summary>
        /// Recording the GUID marks the content as given; later evaluations compare store ownership
        /// against this list.
        /// </summary>
        private Task<bool> UpdateDisplayedElementAndSave(DrasarioGUID guidToSave)
        {
            GCU3DisplayedElementsSaveModule displayedElementsSaveModule =
                GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>();
            displayedElementsSaveModule.DisplayedElementsSaveData.StoreContentDisplayed.Add(guidToSave);
            return displayedElementsSaveModule.TrySave();
        }

        private Task<bool> ShowStoreContentItemClaimMenu(IStoreReward storeReward)
        {
            // Subscribes and creates a fresh completion source before Show, so a hide raised
            // during or right after Show still completes the awaited task.
            this.PrefabInstance.MenuHidden += OnMenuHidden;

            _menuHiddenCompletionSource = new TaskCompletionSource<bool>();
            this.PrefabInstance.Show(storeReward.RewardLocalizedString.Text);

            return _menuHiddenCompletionSource.Task;
        }

        /// <summary>
        /// Vehicles unlocked as a whole by a revoked DLC are collected and removed after the loop,
        /// because removing them while enumerating Vehicles would invalidate the enumerator. The
        /// other vehicles only lose the parts the revoked DLCs unlocked. Both saves run, and the
        /// result is true only if both succeed.
        /// </summary>
        private async Task<bool> RemoveDLCSavedContent(CancellationToken token, List<DrasarioGUID> contentGUIDs)
        {
            GCU3PlayerSaveModule playerSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            GCU3PlayerSaveData playerSaveData = playerSaveModule.PlayerSaveData;

            VehicleCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            List<GCU3VehicleSaveData> vehiclesToRemove = new List<GCU3VehicleSaveData>();
            foreach (GCU3VehicleSaveData vehicleSaveData in playerSaveData.Vehicles)
            {
                VehicleDescription vehicleDescription = vehicleCatalog.FindVehicleModel(vehicleSaveData.ModelDescUniqueID).VehicleDescription;
                DLCVehicleDescriptionExtension dlcVehicleDescriptionExtension = vehicleDescription.GetExtension<DLCVehicleDescriptionExtension>();

                if (ShouldRemoveContentVehicle(dlcVehicleDescriptionExtension, contentGUIDs))
                {
                    vehiclesToRemove.Add(vehicleSaveData);
                }
                else
                {
                    RemoveContentPartsFromVehicle(vehicleSaveData, vehicleDescription, dlcVehicleDescriptionExtension, contentGUIDs);
                }
            }
            
            foreach (GCU3VehicleSaveData removedVehicleData in vehiclesToRemove)
            {
                playerSaveData.Vehicles.Remove(removedVehicleData);
            }
            
            bool playerSaveResult = await playerSaveModule.TrySave();
            bool displayedElementsResult = await RemoveFromDisplayedElementAndSave(contentGUIDs);

            return playerSaveResult & displayedElementsResult;
        }

        /// <summary>
        /// True as soon as one unlock description belongs to a revoked DLC and unlocks the vehicle
        /// itself. A DLC that only unlocks parts leaves the vehicle in place.
        /// </summary>
        private bool ShouldRemoveContentVehicle(DLCVehicleDescriptionExtension dlcVehicleDescriptionExtension, List<DrasarioGUID> contentGUIDs)
        {
            foreach (DLCVehicleUnlockDescription dlcVehicleUnlockDescription in dlcVehicleDescriptionExtension.DlcVehicleUnlockDescriptions)
            {
                if (contentGUIDs.Contains(dlcVehicleUnlockDescription.DlcIdentifier) && dlcVehicleUnlockDescription.IsVehicleUnlocked)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// For each revoked DLC on this vehicle, every saved part whose current ID is in that DLC's
        /// unlocked parts is reset. Example: a DLC wheel is cleared, and a random default wheel
        /// from the first model is put in with fresh sub-part entries. The return value is always
        /// false.
        /// </summary>
        private bool RemoveContentPartsFromVehicle(GCU3VehicleSaveData vehicleSaveData, VehicleDescription vehicleDescription, DLCVehicleDescriptionExtension dlcVehicleDescriptionExtension, List<DrasarioGUID> contentGUIDs)
        {
            foreach (DLCVehicleUnlockDescription dlcVehicleUnlockDescription in dlcVehicleDescriptionExtension.DlcVehicleUnlockDescriptions)
            {
                if (!contentGUIDs.Contains(dlcVehicleUnlockDescription.DlcIdentifier))
                {
                    continue;
                }
                
                foreach (VehiclePartSaveData vehiclePartSaveData in vehicleSaveData.PartsData)
                {
                    if (!dlcVehicleUnlockDescription.UnlockedParts.Contains(vehiclePartSaveData.CurrentPartUniqueID))
                    {
                        continue;
                    }
                    
                    vehiclePartSaveData.CurrentPartUniqueID = UniqueId.Invalid;
                    vehiclePartSaveData.SubPartsData.Clear();
                    
                    // Without a model or a default part, the slot keeps UniqueId.Invalid and no
                    // sub-parts.
                    if (vehicleDescription.Models.Count == 0)
                    {
                        continue;
                    }
                                
                    VehiclePart defaultVehiclePart = vehicleDescription.Models[0].GetRandomDefaultPart(vehiclePartSaveData.TypeUniqueID);
                    if (defaultVehiclePart == null)
                    {
                        continue;
                    }
                        
                    vehiclePartSaveData.CurrentPartUniqueID = defaultVehiclePart.UniqueId;
                    foreach (VehiclePart subPart in defaultVehiclePart.SubParts)
                    {
                        vehiclePartSaveData.SubPartsData.Add(new VehiclePartSaveData(subPart.UniqueId));
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removing a GUID here lets the content count as new again if the store later reports it
        /// owned.
        /// </summary>
        private Task<bool> RemoveFromDisplayedElementAndSave(List<DrasarioGUID> guidsToRemove)
        {
            GCU3DisplayedElementsSaveModule displayedElementsSaveModule =
                GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>();
            List<DrasarioGUID> contentDisplayed = displayedElementsSaveModule.DisplayedElementsSaveData.StoreContentDisplayed;

            foreach (DrasarioGUID guidToRemove in guidsToRemove)
            {
                contentDisplayed.Remove(guidToRemove);
            }

            return displayedElementsSaveModule.TrySave();
        }

        /// <summary>
        /// Compares each DLC's ownership with the given list. Given and owned, or neither, means no
        /// change. Given but not owned is queued for removal only when shouldRemoveIfGone is set.
        /// Owned but not given is queued to give. A store error skips that DLC for this evaluation.
        /// </summary>
        private async Task GiveDLCs(List<DLCIdentifier> dLCIdentifiers, List<DrasarioGUID> alreadyGivenContentGUIDs, IContentStoreService contentStoreService, bool shouldRemoveIfGone)
        {
            foreach (DLCIdentifier dlc in dLCIdentifiers)
            {
                bool contentAlreadyGiven = alreadyGivenContentGUIDs.Contains(dlc.DLCGuid);
                bool hasDLC = false;
                try
                {
                    hasDLC = await contentStoreService.HasDLC(dlc.DLCGuid);
                }
                catch (Exception dlcException)
                {
                    IDrasarioLogger.LogError<GCU3Tags.Store>($"Error processing DLC with guid {dlc.DLCGuid}: [{dlcException.GetType().Name}] {dlcException.Message}");
                    continue;
                }

                if (contentAlreadyGiven == hasDLC)
                {
                    continue;
                }
                
                if (contentAlreadyGiven && !hasDLC)
                {
                    if (shouldRemoveIfGone)
                    {
                        _contentToRemoveGUIDs.Add(dlc.DLCGuid);
                    }
                }
                else
                {
                    _contentToGiveGUIDs.Add(dlc.DLCGuid);
                }
            }
        }

        /// <summary>
        /// TrySetResult does nothing if the source is already completed, so a repeated hide event
        /// cannot throw.
        /// </summary>
        private void OnMenuHidden()
        {
            if (this.PrefabInstance != null)
            {
                this.PrefabInstance.MenuHidden -= OnMenuHidden;
            }
                
            _menuHiddenCompletionSource.TrySetResult(true);
        }

        /// <summary>
        /// Evaluation only happens in the title screen mode. It is added as a required operation,
        /// so the give and remove lists are filled before OnGameModeStart reads them.
        /// </summary>
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            if (!(GameModeManager.Instance.CurrentGameMode is TitleScreenGameMode))
            {
                return;
            }

            if (!StoreSingleton.Instance.TryGetService(out IContentStoreService contentStoreService))
            {
                IDrasarioLogger.LogWarning<GCU3Tags.Store>("ContentStoreService not in available services");
                return;
            }

            ContentStoreParameters contentStoreParameters = DatabaseManager.Instance.GetScriptableObject<ContentStoreParameters>();
            GCU3DisplayedElementsSaveModule displayedElementsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>();

            // The catalog lists are copied. The displayed list is the live save list, so the
            // checks see its current contents.
            List<DLCIdentifier> dLCIdentifiers = new List<DLCIdentifier>(contentStoreParameters.DLCs);
            List<DLCIdentifier> consumablesIdentifiers = new List<DLCIdentifier>(contentStoreParameters.Consumables);
            List<DrasarioGUID> givenStoreContentGUIDs = displayedElementsSaveModule.DisplayedElementsSaveData.StoreContentDisplayed;
            gameModeRequiredOperations.AddOperation(new IAsyncOperation(EvaluateStoreContent(contentStoreService, dLCIdentifiers, consumablesIdentifiers, givenStoreContentGUIDs).AsCoroutine(), nameof(EvaluateStoreContent)));
        }

        /// <summary>
        /// Consumables the player has not been given are used up through the store, and a count
        /// above zero queues them to give. When consumables are unusable, they are checked like
        /// DLCs but never queued for removal. DLCs are then checked with removal enabled.
        /// </summary>
        private async Task EvaluateStoreContent(IContentStoreService contentStoreService, List<DLCIdentifier> dLCIdentifiers, List<DLCIdentifier> consumablesIdentifiers, List<DrasarioGUID> givenStoreContentGUIDs)
        {
            if (contentStoreService.CanUseConsumable())
            {
                foreach (DLCIdentifier consumableIdentifier in consumablesIdentifiers)
                {
                    DrasarioGUID consumableGUID = consumableIdentifier.DLCGuid;
                    if (!givenStoreContentGUIDs.Contains(consumableGUID))
                    {
                        int consumableCount = 0;
                        try
                        {
                            consumableCount = await contentStoreService.UseConsumable(consumableGUID);
                        }
                        catch (Exception consumableException)
                        {
                            IDrasarioLogger.LogError<GCU3Tags.Store>($"Error processing consumable with guid {consumableGUID}: [{consumableException.GetType().Name}] {consumableException.Message}");
                            continue;
                        }

                        if (consumableCount > 0)
                        {
                            _contentToGiveGUIDs.Add(consumableGUID);
                        }
                    } 
                }
            }
            else
            {
                await GiveDLCs(consumablesIdentifiers, givenStoreContentGUIDs, contentStoreService, false);
            }

            await GiveDLCs(dLCIdentifiers, givenStoreContentGUIDs, contentStoreService, true);
        }
        
        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // Nothing found during evaluation means no priority settings are needed and no
            // requests are made.
            if (_contentToGiveGUIDs.Count == 0 && _contentToRemoveGUIDs.Count == 0)
            {
                return;
            }
            
            IGameManager gameManager = IGameManager.Instance;
            if (!gameManager.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings))
            {
                IDrasarioLogger.LogError<GCU3Tags.Store>("Couldn't find priorityManagerSettings in the gameSettingsContainer in StoreContentMenuModule");
                return;
            }

            
            // A missing claim menu asset skips all gives, since each give ends by showing that
            // menu. Removal is still requested below.
            if (_contentToGiveGUIDs.Count > 0 && _parameters.StoreRewardMenuAsset?.Asset == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Store>($"ContentStoreService could not load StoreRewardMenuAsset");
            }
            else
            {
                foreach (DrasarioGUID guid in _contentToGiveGUIDs)
                {
                    // Each iteration's guid is a new variable, so every lambda gives its own GUID
                    // when the priority manager runs it.
                    PriorityManager.Instance.RequestTaskExecution(new PriorityRequest(priorityManagerSettings.ShowStoreContentPriorityParameters, token => GiveRewardsAndShowMenuWhenAuthorized(token, guid)));
                }
            }
                
            if (_contentToRemoveGUIDs.Count > 0)
            {
                // The lambda reads the field when the request runs, so it sees the list's contents
                // at that time, not a copy.
                PriorityManager.Instance.RequestTaskExecution(new PriorityRequest(priorityManagerSettings.ShowStoreContentPriorityParameters, token => RemoveDLCSavedContent(token, _contentToRemoveGUIDs)));
            }
        }
    }
}
