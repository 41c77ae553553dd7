/*
 * Input context for the car dealer station menu. It routes page, tab, alternative menu, stick and
 * secondary move input to CarDealerStationMenu and to the current game mode's quick-nav module.
 * Pushing the context subscribes to the menu's CarBought event, and Destroy unsubscribes it. A
 * purchase deducts the prices from the player's wallet, records the vehicle and its parts and
 * paints, and plays the acquisition cinematic if that module exists. When the cinematic finishes,
 * the station close-up restarts, and the save is written asynchronously.
 */
using System;
using System.Reflection;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.Save;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.CarDealer;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.CarDealer;
using Drasario.GCU3.GameModes.Modules;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI.CarDealer
{
    public sealed class CarDealerStationMenuContext : MenuContext, IOutlinePreventerMenuContext, IVirtualMouseDisplayerMenuContext
    {
        #region Fields

        /// <summary>
        /// Cached on the first purchase that finds the module in the current game mode, and cleared
        /// in Destroy.
        /// </summary>
        private VehicleAquirementCinematicModule _vehicleAquirementCinematicModule;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// The base constructor enables primary move, submit and interaction. The setters below opt
        /// into every other input that this context overrides.
        /// </summary>
        public CarDealerStationMenuContext(CarDealerStationMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.UsePrimaryMove | ActionFlags.UseSubmit | ActionFlags.UseInteraction)
        {
            IsUsingBack = true;
            IsUsingSecondaryMove = true;
            IsUsingPage = true;
            IsUsingTab = true;
            IsUsingAlternativeMenu = true;
            IsUsingAlternativeMenu2 = true;
            IsUsingLeftStickPress = true;
            IsUsingPointerClick = true;
            EnableUIOnlyWhenFocused = true;
        }

        #endregion

        #region Propreties

        /// <summary>
        /// Always reports true for IVirtualMouseDisplayerMenuContext.
        /// </summary>
        public bool IsMouseDisplayed => true;

        #endregion

        #region Methods

        /// <summary>
        /// Each OnContextPushed adds one OnCarBought subscription and Destroy removes one. Keep the
        /// two paired, or a single purchase is handled once for each extra subscription.
        /// </summary>
        public override void Destroy()
        {
            _vehicleAquirementCinematicModule = null;
            ((CarDealerStationMenu)Handler).CarBought -= OnCarBought;
            base.Destroy();
        }
        
        public override void OnContextPushed()
        {
            ((CarDealerStationMenu)Handler).CarBought += OnCarBought;
            base.OnContextPushed();
        }

        /// <summary>
        /// Hides the menu first, then lets the base cancel handling run.
        /// </summary>
        protected override void _OnCancel(BaseEventData eventData)
        {
            if (Handler is CarDealerStationMenu)
            {
                ((IMenu)Handler).Hide();
            }
            base._OnCancel(eventData);
        }
        /// <summary>
        /// Page next and previous cycle the paint panels, after the base handling has run.
        /// </summary>
        public override void _OnPageNext(BaseEventData eventData)
        {
            base._OnPageNext(eventData);
            if (Handler is CarDealerStationMenu carDealerStationMenu)
            {
                carDealerStationMenu.SelectNextPaintPanel();
            }
        }

        public override void _OnPagePrevious(BaseEventData eventData)
        {
            base._OnPagePrevious(eventData);
            if (Handler is CarDealerStationMenu carDealerStationMenu)
            {
                carDealerStationMenu.SelectPreviousPaintPanel();
            }
        }

        /// <summary>
        /// Tab moves between stations through the game mode's CarDealerQuickNavModule. The help bar
        /// and max stats are reset and the current station is unselected before moving. If the
        /// module is missing, an error is logged and nothing moves.
        /// </summary>
        protected override void _OnTabNext(BaseEventData eventData)
        {
            base._OnTabNext(eventData);

            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<CarDealerQuickNavModule>(out var quickNavModule))
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopQuickNavModule");
                return;
            }
            
            if (Handler is CarDealerStationMenu carDealerStationMenu)
            {
                carDealerStationMenu.ResetHelpBarAndMaxStats();
            }

            if (quickNavModule.TryGetCurrentlySelectedStation(out var station))
            {
                station.Unselect();
            }
            
            quickNavModule.NavToNextStation();
        }

        protected override void _OnTabPrevious(BaseEventData eventData)
        {
            base._OnTabNext(eventData);

            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<CarDealerQuickNavModule>(out var quickNavModule))
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopQuickNavModule");
                return;
            }
            
            if (Handler is CarDealerStationMenu carDealerStationMenu)
            {
                carDealerStationMenu.ResetHelpBarAndMaxStats();
            }

            if (quickNavModule.TryGetCurrentlySelectedStation(out var station))
            {
                station.Unselect();
            }
            
            quickNavModule.NavToPreviousStation();
        }

        protected override void _OnAlternativeMenu(BaseEventData eventData)
        {
            base._OnAlternativeMenu(eventData);
            if (Handler is CarDealerStationMenu)
            {
                ((CarDealerStationMenu)Handler).RequestShowInteractionMenu();
            }
        }
        
        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);
            if (Handler is CarDealerStationMenu carDealerStationMenu)
            {
                carDealerStationMenu.StatisticsGaugesPanel.CycleTabGroup();
            }
        }

        /// <summary>
        /// Keeps the UI visible when the newly focused context implements IKeepPreviousMenuVisible.
        /// With no focus info or no focused context, disabling is allowed.
        /// </summary>
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            var focusedType = focusInfos?.FocusedContext?.GetType();
            if (focusedType == null)
            {
                return true;
            }

            return !typeof(IKeepPreviousMenuVisible).IsAssignableFrom(focusedType);
        }

        /// <summary>
        /// Right-stick style input is forwarded to the menu as a camera move request.
        /// </summary>
        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);
            if (Handler is CarDealerStationMenu)
            {
                ((CarDealerStationMenu)Handler).RequestCameraMove(eventData);
            }
        }

        protected override void _OnLeftStickPress(BaseEventData eventData)
        {
            base._OnLeftStickPress(eventData);
            if (Handler is CarDealerStationMenu carDealerStationMenu)
            {
                carDealerStationMenu.RequestShowMaxStats();
            }
        }

        protected override void _OnPointerClick(PointerEventData eventData)
        {
            base._OnPointerClick(eventData);
        }

        /// <summary>
        /// This is an async void event handler: it returns to the CarBought invoker at the first
        /// await, and exceptions from the save are not seen by that invoker.
        /// </summary>
        private async void OnCarBought(VehicleActor vehicleActor, System.Collections.Generic.IReadOnlyList<GCU3Currency> prices)
        {
            // The vehicle's save data must be a GCU3VehicleSaveData. Otherwise the as cast gives
            // null and the code below fails when it sets PI.
            var vehicleSaveData = vehicleActor.SaveData as GCU3VehicleSaveData;
            var playerSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            var wallet = playerSaveModule.PlayerSaveData.Wallet;

            var carDealer = (CarDealerStationMenu)Handler;
            // TryBuyItem yields the post-purchase balances in newCurrencyWallet. On failure the
            // buy button is disabled and nothing is recorded or saved.
            if (!GCU3CurrencyHelper.TryBuyItem(wallet.Currencies, prices, out var newCurrencyWallet))
            {
                carDealer.EnableBuyButton(false);
                IDrasarioLogger.LogError<GCU3Tags.CarDealer>(GetType().Name, "Couldn't buy car in car dealer because there isn't enough currency in player's wallet");
                return;
            }

            foreach (var currency in newCurrencyWallet)
            {
                // Each resulting balance overwrites the wallet's amount for that currency type id.
                wallet.SetCurrencyToWallet(currency.CurrencyTypeId, currency.Credits);
            }

            playerSaveModule.PlayerSaveData.AddVehicle(vehicleSaveData);
            // PI is copied from the vehicle's latest statistics before the save below, so the
            // saved data includes it.
            vehicleSaveData.PI = vehicleActor.StatisticsModule.LatestData.Ip;
            
            //Add cosmetics to owned cosmetics
            var ownedCosmetics = playerSaveModule.PlayerSaveData.OwnedCosmetics;
            // Every installed part and applied paint is added to the owned cosmetics, and each
            // part is also added to the crafted parts.
            foreach (var partSaveData in vehicleSaveData.PartsData)
            {
                ownedCosmetics.AddCosmeticPartId(partSaveData.CurrentPartUniqueID);
            }
            foreach (var paintData in vehicleSaveData.PaintsData)
            {
                ownedCosmetics.AddPaintId(paintData.AppliedPaintUniqueID);
            }

            var craftedParts = playerSaveModule.PlayerSaveData.CraftedParts;
            foreach (var partSaveData in vehicleSaveData.PartsData)
            {
                craftedParts.AddCraftedPartId(partSaveData.CurrentPartUniqueID);
            }

            // Disables buying with the already-bought label, so this station cannot sell the same
            // car again.
            carDealer.DisableBuyButton(carDealer.AlreadyBoughtLocalizedString);

            // The module is looked up once and then reused from the field. If the game mode has
            // none, the close-up keeps running and no cinematic plays.
            if(_vehicleAquirementCinematicModule is not null || GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<VehicleAquirementCinematicModule>(out _vehicleAquirementCinematicModule))
            {
                carDealer.CurrentStation.EndCloseUp();
                // Subscribed once per purchase and removed in OnCinematicFinished, so each
                // cinematic removes its own handler.
                _vehicleAquirementCinematicModule.CinematicFinished += OnCinematicFinished;
                _vehicleAquirementCinematicModule.StartCinematic(vehicleActor);
            }

            // The save starts right after the cinematic starts, not after it ends. The await only
            // delays the end of this handler.
            await ((IRuntimeSaveModule)playerSaveModule).TrySave();
        }

        private void OnCinematicFinished()
        {
            // The field is null when Destroy cleared it before the cinematic ended.
            if (_vehicleAquirementCinematicModule != null)
            {
                _vehicleAquirementCinematicModule.CinematicFinished -= OnCinematicFinished;
            }

            if (Handler is CarDealerStationMenu carDealerStationMenu)
            {
                // Restores the close-up that was ended before the cinematic. The ?. operator skips
                // this when no station is current.
                carDealerStationMenu.CurrentStation?.StartCloseUp();
            }
        }

        #endregion
    }
}
