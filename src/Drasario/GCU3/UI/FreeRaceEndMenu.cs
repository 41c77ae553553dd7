/*
 * End menu for a free race, driven by button callbacks that Preserve keeps from being stripped.
 * Retry and return-to-title-screen both open the shared modal confirm menu and act only on a
 * positive answer. Return-to-performance-shop starts that mode for the country found by
 * InitialiseButtons. Race selection opens one of two selection menus, depending on
 * EnableRaceModeSelection. InitialiseButtons should run before the menu is used, since it sets
 * which buttons appear and stores the shop country id.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class FreeRaceEndMenu
        : IContextualizedMenu<FreeRaceEndMenuContext>,
            IToggleableUI,
            IHelpBarContent,
            IMultiplayerMenu
    {
        /// <summary>
        /// The menu is always single-player, with player 0 as the responsible player.
        /// </summary>
        public bool IsMultiplayer => false;

        public int ResponsiblePlayerId => 0;

        public bool IsShown => enabled;

        [Preserve]
        public void OnRetryButtonPressed()
        {
            // The modal menu is looked up once and cached, and later presses reuse the same
            // instance.
            if (
                _modalConfirmMenu == null
                && BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                    out ModalConfirmMenuModule module
                )
            )
            {
                _modalConfirmMenu = module.PrefabInstance;
            }

            // The modal is reset with null data and empty strings on each press. The handler added
            // here removes itself once an answer arrives.
            _modalConfirmMenu.Initialize(null, "", "");
            _modalConfirmMenu.ConfirmationChoosed += OnRetryConfirmationChoosed;
            _modalConfirmMenu.Show();
        }

        [Preserve]
        public void OnReturnToTitleScreenButtonPressed()
        {
            if (
                _modalConfirmMenu == null
                && BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                    out ModalConfirmMenuModule module
                )
            )
            {
                _modalConfirmMenu = module.PrefabInstance;
            }

            _modalConfirmMenu.Initialize(null, "", "");
            _modalConfirmMenu.ConfirmationChoosed += OnReturnToTitleScreenConfirmed;
            _modalConfirmMenu.Show();
        }

        private void OnReturnToTitleScreenConfirmed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnReturnToTitleScreenConfirmed;
            // A refusal only detaches the handler and leaves the menu as it is.
            if(!confirmed)
                return;
            
            TitleScreenStarterHelper.StartGameMode();
        }

        [Preserve]
        public void OnReturnToPerformanceShopButtonPressed()
        {
            // This uses the country id stored by InitialiseButtons, which stays at its default if
            // no id was found there.
            PerformanceShopStarterHelper.StartGameMode(in _performanceShopCountryUid);
        }

        [Preserve]
        public void OnRaceSelectionButtonPressed()
        {
            // Presses are ignored while Enabled is false.
            if (Enabled == false)
                return;

            if (
                !BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                    out RaceSelectionMenusContainerModule raceSelectionMenusContainerModule
                )
            )
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No RaceSelectionMenuModule");
                return;
            }

            if (!BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                    out ConfigurableRaceSelectionDataModule raceSelectionDataModule
                ))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No ConfigurableRaceSelectionDataModule");
                return;
            }
            
            // Set by EnableRaceModeSelection. Nothing in this class clears it, so it stays true
            // for the instance once set.
            if (_enableRaceModeSelection)
            {
                // The selection items are computed from the data module's splitscreen flag.
                ScrollableItemsData scrollableItemsData = IRaceSelectionDataModule.ComputeRaceModeSelectionMenuData(raceSelectionDataModule.IsSplitscreen);
            
                RaceModeSelectionMenu raceModeSelectionMenu =
                    raceSelectionMenusContainerModule.PrefabInstance.RaceModeSelectionMenu;
                
                raceModeSelectionMenu.Initialize(in scrollableItemsData);
                raceModeSelectionMenu.Show();
            }
            else
            {
                RaceSelectionMenu raceSelectionMenu = raceSelectionMenusContainerModule.PrefabInstance.RaceSelectionMenu;
                raceSelectionMenu.Show();
            }
        }

        System.Collections.Generic.IReadOnlyList<UniqueId> IHelpBarContent.GetHelpBarElementUniqueIds() => _defaultHelpBarElements;

        public void InitialiseButtons(
            in bool enableReturnToPerformanceShopButton,
            in bool enableReturnToTitleScreenButton,
            bool isFreePlay = false
        )
        {
            // In free play, the shop and title buttons follow the arguments, and race selection is
            // always visible.
            if (isFreePlay)
            {
                _raceSelectionButton.SetActive(true);
                _returnToPerformanceShopButton.SetActive(
                    enableReturnToPerformanceShopButton
                );
                _returnToTitleScreenButton.SetActive(enableReturnToTitleScreenButton);
                return;
            }

            // Outside free play, the same layout applies only when a performance shop country id
            // is found. The out argument also stores that id for the shop button.
            if (
                GCU3StoryProgressionHelper.TryGetPerformanceShopCountryIdFromRaceGameMode(
                    out _performanceShopCountryUid
                )
            )
            {
                _raceSelectionButton.SetActive(true);
                _returnToPerformanceShopButton.SetActive(
                    enableReturnToPerformanceShopButton
                );
                _returnToTitleScreenButton.SetActive(enableReturnToTitleScreenButton);
                return;
            }

            // With no country found, only the title screen button stays visible, whatever the
            // arguments asked for.
            _raceSelectionButton.SetActive(false);
            _returnToPerformanceShopButton.SetActive(false);
            _returnToTitleScreenButton.SetActive(true);
        }

        public void EnableRaceModeSelection() => _enableRaceModeSelection = true;

        [SerializeField]
        [UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _defaultHelpBarElements = new List<UniqueId>();

        [SerializeField]
        private GameObject _returnToPerformanceShopButton;

        [SerializeField]
        private GameObject _returnToTitleScreenButton;

        [SerializeField]
        private GameObject _raceSelectionButton;

        private ModalConfirmMenu _modalConfirmMenu;
        private bool _enableRaceModeSelection;
        private UniqueId _performanceShopCountryUid;

        private void OnRetryConfirmationChoosed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnRetryConfirmationChoosed;

            if (!confirmed)
                return;

            // If the current game mode is not an IGCU3RaceMode, a confirmed retry has no effect.
            IGCU3RaceMode raceMode = BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode as IGCU3RaceMode;
            if (raceMode != null)
                raceMode.Retry();
        }
    }
}
