/*
 * Connects the performance shop's workshop upgrade menu to game logic while the game mode runs. A
 * buy request charges the player's wallet and raises the workshop's rank. It then plays an upgrade
 * cinematic or reloads the building graphics, refreshes the menu and saves. Hiding the menu resets
 * the workshop context to the car dock building.
 */
using System;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Modules;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UIElements;

namespace Drasario.GCU3.GameModes.PerformanceShop
{
    public sealed class PerformanceShopMenuContainerModule : IGameModeUIModule<PerformanceShopMenuContainer>
    {
        public PerformanceShopMenuContainerModule(
            IGameMode gameMode,
            AssetReference assetRef,
            bool preload) : base(gameMode, assetRef, preload)
        {
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // These subscriptions pair with the removals in OnGameModeStop; a start without a
            // matching stop leaves the handlers attached to the menu.
            PrefabInstance.PerformanceShopWorkshopUpgradeMenu.WorkshopUpgradeBuyingAsked += OnUpgradeAsked;
            PrefabInstance.PerformanceShopWorkshopUpgradeMenu.MenuHidden += OnUpgradeMenuHidden;
        }

        public override void OnGameModeStop()
        {
            PrefabInstance.PerformanceShopWorkshopUpgradeMenu.WorkshopUpgradeBuyingAsked -= OnUpgradeAsked;
            PrefabInstance.PerformanceShopWorkshopUpgradeMenu.MenuHidden -= OnUpgradeMenuHidden;

            base.OnGameModeStop();
        }

        private void OnUpgradeMenuHidden()
        {
            PerformanceShopWorkshopMenuContext menuContext = PrefabInstance.WorkshopMenu.MenuContext as PerformanceShopWorkshopMenuContext;

            menuContext.SetupBuilding(menuContext.BuildingCarDock);
        }

        /// <summary>
        /// Because the method is async void, the menu that raises the event does not wait for it,
        /// and exceptions do not reach that menu. Nothing happens unless the upgrade is Buyable and
        /// TryBuyItem succeeds.
        /// </summary>
        private async void OnUpgradeAsked(PartWorkshop partWorkshop, WorkshopUpgradeDataElement upgradeDataElement, ItemButton itemButton)
        {
            if (upgradeDataElement.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Buyable)
            {
                GCU3PlayerSaveModule saveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
                GCU3WalletSaveData walletSaveData = saveModule.PlayerSaveData.Wallet;

                if (Currency.GCU3CurrencyHelper.TryBuyItem(walletSaveData.Currencies, upgradeDataElement.Price, out var cost))
                {
                    // Every entry returned by TryBuyItem is applied to the wallet by currency
                    // type; currencies absent from cost are not touched.
                    foreach (Game.GCU3Currency currency in cost)
                    {
                        walletSaveData.SetCurrencyToWallet(currency.CurrencyTypeId, currency.Credits);
                    }

                    // The rank is stored before the cinematic or graphics reload and before
                    // TrySave, so the save below includes the new level.
                    partWorkshop.BuildingSaveData.Rank = upgradeDataElement.UpgradeLevel;

                    // The cinematic runs only when the rank profile has an upgrade animation and
                    // the game mode has the animation module; otherwise the graphics are reloaded
                    // directly. The menu refresh and the save wait until the cinematic task
                    // completes.
                    if (partWorkshop.ProfileRankCommon.BuildingBlueprintUpgradeAnimation != null &&
                        GameMode.TryGetFirstModuleOfType<Modules.PerformanceShopBuildingUpgradeAnimationModule>(out var animatoinModule))
                    {
                        await animatoinModule.StartCinematic(
                            partWorkshop,
                            partWorkshop.ProfileRankCommon.BuildingBlueprintUpgradeAnimation.AnimationPrefabReference);
                    }
                    else
                    {
                        partWorkshop.AskLoadGraphics();
                    }

                    PrefabInstance.PerformanceShopWorkshopUpgradeMenu.RefreshUI();

                    await saveModule.TrySave();

                    // The purchase animation plays only after the save finishes, and the
                    // null-conditional call skips it when no button came with the request.
                    itemButton?.PlayPurchaseAnimation();
                }
            }

        }
    }
}
