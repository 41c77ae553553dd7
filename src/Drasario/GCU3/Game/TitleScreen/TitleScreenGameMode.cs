/*
 * Assembles the title screen game mode. BuildModules adds the preview, race selection data, title
 * screen, menu container, CGU and MyDorvolia modules, each built from its serialized parameters,
 * and picks a title background at random. Before start, a boot sequence music break task joins the
 * operations the mode waits for. On start, input is limited to a single player and player devices
 * are reset. TitleScreenStarterHelper starts this mode through the game mode manager with no mode
 * data.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.Game;
using Drasario.GCU3.Game.Boot;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.Inputs;
using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Drasario.GCU3.Game.Store;

namespace Drasario.GCU3.Game.TitleScreen
{
    public sealed class TitleScreenGameMode : IGameMode
    {
        protected override void BuildModules()
        {
            base.BuildModules();
            
            TryAddModule(new VehiclePreviewModule(this, _vehiclePreviewModuleParameters, true));
            TryAddModule(new SplitVehiclePreviewModule(this, _splitScreenVehiclePreviewModuleParameters, true));
            TryAddModule(new MapPreviewModule(this, _mapPreviewModuleParameters, true));
            TryAddModule(new FreePlayRaceSelectionDataModule(this, _raceSelectionDataModuleParameters));
            TryAddModule(new TitleScreenModule(this));
            
            // Picked once per BuildModules call, so each build of the mode can show a different
            // background; the value is null when no background is configured.
            var titleBackground = ChoseTitleBackground(_titleScreenContainerModuleParameter.TitleScreenMenuBackgrounds);
            TryAddModule(new TitleScreenMenusContainerModule(this, _titleScreenContainerModuleParameter, titleBackground));
            TryAddModule(new OptionsMenusContainerModule(this, _optionsMenuModuleParameters, true));
            TryAddModule(new RaceSelectionMenusContainerModule(this, _raceSelectionMenusContainerModuleParameters, true));
            TryAddModule(new VehicleSelectionMenuModule(this, _vehicleSelectionMenuModuleParameters, true));
            TryAddModule(new ModalConfirmMenuModule(this, _modalConfirmMenuModuleParameters, true));
            TryAddModule(new LeaderboardMenuModule(this, _leaderboardMenuModuleParameters, true));
            TryAddModule(new StoreContentMenuModule(this, _storeContentModuleParameters, true));
            TryAddModule(new SplitVehicleSelectionMenuModule(this, _splitVehicleSelectionMenuModuleParameters, true));
            // When the mode starts, CGUModule looks up the TitleScreenModule added above so it can
            // fade the title menus out while the CGU is shown.
            TryAddModule(new CGUModule(this, _cguModuleParameters));
            TryAddModule(new MyDorvoliaGameModeModule(this, _myDorvoliaSettings));
            
        }
        
        protected override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            // The queue is passed by ref, so base and override add to the same operation list; the
            // music break task is added after the base operations.
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            gameModeRequiredOperations.AddOperation(new BootSequenceMusicBreakTask());
        }

        protected override void OnGameModeStart()
        {
            base.OnGameModeStart();
            
            // Exactly one player is allowed on the title screen, and devices assigned to players
            // earlier are reset.
            GCU3InputManager.Instance.SetMinMaxPlayerCount(1, 1);
            GCU3InputManager.Instance.PlayerDevicesHandler.ResetPlayers();
        }
        
        /// <summary>
        /// Random.Range with integers excludes its upper bound, so with 3 backgrounds the index is
        /// 0, 1 or 2; a null or empty list returns null. The chosen entry is returned as its base
        /// AssetReference type.
        /// </summary>
        private AssetReference ChoseTitleBackground(in IReadOnlyList<AssetReferenceGameObject> titleScreenMenuBackgrounds)
        {
            int count = titleScreenMenuBackgrounds?.Count ?? 0;

            if (count == 0)
            {
                return null;
            }

            return titleScreenMenuBackgrounds[Random.Range(0, count)];
        }

        #region FIELDS
        
        [SerializeField] private VehiclePreviewModuleParameters _vehiclePreviewModuleParameters; 
        [SerializeField] private VehiclePreviewModuleParameters _splitScreenVehiclePreviewModuleParameters; 
        [SerializeField] private MapPreviewModuleParameters  _mapPreviewModuleParameters;
        [SerializeField] private TitleScreenMenusContainerModuleParameters  _titleScreenContainerModuleParameter;
        [SerializeField] private OptionsMenuModuleParameters  _optionsMenuModuleParameters;
        [SerializeField] private RaceSelectionMenusContainerModuleParameters  _raceSelectionMenusContainerModuleParameters;
        [SerializeField] private VehicleSelectionMenuModuleParameters  _vehicleSelectionMenuModuleParameters;
        [SerializeField] private ModalConfirmMenuModuleParameters _modalConfirmMenuModuleParameters;
        [SerializeField] private RaceSelectionDataModuleParameters _raceSelectionDataModuleParameters;
        [SerializeField] private LeaderboardMenuModuleParameters _leaderboardMenuModuleParameters;
        [SerializeField] private SplitVehicleSelectionMenuModuleParameters _splitVehicleSelectionMenuModuleParameters;
        [SerializeField] private StoreContentModuleParameters _storeContentModuleParameters;
        [SerializeField] private CGUModuleParameters _cguModuleParameters;
        [SerializeField] private MyDorvoliaSettings _myDorvoliaSettings;

        #endregion
    }

    /// <summary>
    /// Starts the title screen through the game mode manager with only the mode identifier set and
    /// no game mode data.
    /// </summary>
    public static class TitleScreenStarterHelper
    {
        public static void StartGameMode()
        {
            GameModeInfo gameModeInfo = new GameModeInfo(GCU3SpecificGameModes.TitleScreen, null, null, null);
            IGameModeData gameModeData = null;
            GameModeManager.Instance.StartGameMode(gameModeInfo, gameModeData);
        }
    }
}
