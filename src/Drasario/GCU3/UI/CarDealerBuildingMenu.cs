/*
 * Car dealer building menu with two buttons. One starts the car dealer game mode for the country
 * given to Initialize. The other opens the engineer assignment menu for the ranked blueprint
 * chosen in the inspector. Initialize must run first: it stores the country id, wires both
 * listeners and hides the engineers button when the current game mode lacks the engineer module.
 * Each time the UI is enabled, the current and maximum engineer counts are recomputed from that
 * module and from the blueprint's passive list.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.CoreUI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.CarDealer;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class CarDealerBuildingMenu : IEdgeBarsMenu<CarDealerBuildingMenuContext>
    {
        private void GoToCarDealer()
        {
            // Clearing the listeners first means a second click cannot start the game mode again
            // until Initialize rewires the button.
            _goToCarDealerButton.onClick.RemoveAllListeners();

            // The stored country id is resolved through the car dealer catalog, and the
            // description's own UniqueId is what gets passed to the game mode.
            UniqueId countryId = BaseSceneSingleton<DatabaseManager>
                .Instance.GetCatalog<CarDealerCatalog>()
                .GetDescriptionForCountryOfId(_countryUId)
                .UniqueId;

            CarDealerStarterHelper.StartGameMode(in countryId);
        }

        private void OnEngineersButtonClicked()
        {
            BuildingBlueprint blueprint;

            // Only a ranked blueprint can be handed to the engineer menu. A missing id or a plain
            // BuildingBlueprint logs an error and opens nothing.
            if (
                !BaseSceneSingleton<DatabaseManager>
                    .Instance.GetCatalog<BuildingCatalog>()
                    .TryGetBlueprintOfId(
                        _carDealerBuildingBlueprintUniqueID,
                        out blueprint
                    ) || blueprint is not BuildingBlueprintRanked casted
            )
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>(
                    $"Can't find the [{nameof(BuildingBlueprintRanked)}] associated with the car dealer ! Verifiy this id [{_carDealerBuildingBlueprintUniqueID}]"
                );
                return;
            }

            EngineersAssignementMenuModule engineersAssignementModule;
            // This looks up the menu module, while ManageEngineersButtonVisibility and
            // RefreshEngineerAssignmentUI look up the game mode module. Without the menu module,
            // nothing opens.
            if (
                !BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                    out engineersAssignementModule
                )
            )
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>(
                    "There is no [EngineersAssignementMenuModule] !"
                );
                return;
            }

            // The menu is initialized before Show so that it opens on this building's data.
            engineersAssignementModule.PrefabInstance.Initialize(casted);
            engineersAssignementModule.PrefabInstance.Show();
        }

        public override void EnableUI(bool enable)
        {
            base.EnableUI(enable);

            // Counts refresh only when the UI is enabled, so assignment changes made while it is
            // disabled appear on the next enable.
            if (enable == true)
            {
                RefreshEngineerAssignmentUI();
            }
        }

        public void Initialize(UniqueId countryUId)
        {
            _countryUId = countryUId;

            // Removing listeners before adding them stops repeated Initialize calls from stacking
            // handlers, so one click runs each action once.
            _goToCarDealerButton.onClick.RemoveAllListeners();
            _engineersButton.onClick.RemoveAllListeners();

            _goToCarDealerButton.onClick.AddListener(GoToCarDealer);
            _engineersButton.onClick.AddListener(OnEngineersButtonClicked);

            ManageEngineersButtonVisibility();
        }

        public void ManageEngineersButtonVisibility()
        {
            IGameMode gameMode = BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode;

            // A null game mode is treated like one without the engineer module, and the button is
            // hidden.
            if (
                gameMode == null
                || !gameMode.TryGetFirstModuleOfType(
                    out EngineersAssignementGamemodeModule _
                )
            )
            {
                _engineersButton.gameObject.SetActive(false);
                return;
            }

            _engineersButton.gameObject.SetActive(true);
        }

        public void SetUpgradeWorkshopToolTip(in string toolTiplocalizedKey)
        {
            // A null or empty key disables the tooltip. The key is still passed to the text setter
            // in both cases. SetEngineerToolTip does the same for the engineers button.
            _upgradeButtonUIHandler.EnableTooltip(
                !string.IsNullOrEmpty(toolTiplocalizedKey)
            );
            _upgradeButtonUIHandler.SetLocalizedTooltipText(in toolTiplocalizedKey);
        }

        public void SetEngineerToolTip(in string toolTiplocalizedKey)
        {
            _engineerButtonUIHandler.EnableTooltip(
                !string.IsNullOrEmpty(toolTiplocalizedKey)
            );
            _engineerButtonUIHandler.SetLocalizedTooltipText(in toolTiplocalizedKey);
        }

        private void RefreshEngineerAssignmentUI()
        {
            BuildingBlueprint blueprint;

            if (
                !BaseSceneSingleton<DatabaseManager>
                    .Instance.GetCatalog<BuildingCatalog>()
                    .TryGetBlueprintOfId(
                        _carDealerBuildingBlueprintUniqueID,
                        out blueprint
                    ) || blueprint is not BuildingBlueprintRanked casted
            )
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>(
                    $"Can't find the [BuildingBlueprintRank] associated with the car dealer ! Verifiy this id [{_carDealerBuildingBlueprintUniqueID}]"
                );
                return;
            }

            // The maximum shown below is read from the passive list, so a blueprint without a
            // passives extension stops the refresh here.
            if (casted.PassivesExtension == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>(
                    $"There is no passive extension in building {casted}."
                );
                return;
            }

            EngineersAssignementGamemodeModule engineersAssignementModule;
            if (
                !BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                    out engineersAssignementModule
                )
            )
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>(
                    "There is no [EngineersAssignementMenuModule] !"
                );
                return;
            }

            // The count stays 0 when the module has no entry for this building. Otherwise it is
            // the number of assigned engineer ids, so two ids display "2".
            int currentEngineerAssigned = 0;
            if (
                engineersAssignementModule.TryGetEngineersAssignedOnGivenBuilding(
                    casted.UniqueId,
                    out IReadOnlyList<UniqueId> engineers
                )
            )
            {
                currentEngineerAssigned = engineers.Count;
            }

            // Either text displayer may be left unassigned, and each is filled only if present.
            if (_engineerCurrentAssignationTextDisplayer != null)
            {
                _engineerCurrentAssignationTextDisplayer.Initialize(
                    $"{currentEngineerAssigned}"
                );
            }

            if (_engineerMaximumAssignationTextDisplayer != null)
            {
                // The maximum is the number of passive entries: a blueprint with three passives
                // displays "3".
                _engineerMaximumAssignationTextDisplayer.Initialize(
                    $"{casted.PassivesExtension.PassiveDataList.Count}"
                );
            }
        }

        [SerializeField]
        private StateFulButton _goToCarDealerButton;

        [SerializeField]
        private ButtonUIHandler _upgradeButtonUIHandler;

        [SerializeField]
        private TextDisplayer _engineerCurrentAssignationTextDisplayer;

        [SerializeField]
        private TextDisplayer _engineerMaximumAssignationTextDisplayer;

        [SerializeField]
        private StateFulButton _engineersButton;

        [SerializeField]
        private ButtonUIHandler _engineerButtonUIHandler;

        /// <summary>
        /// Both engineer paths require this id to point to a BuildingBlueprintRanked; the refresh
        /// additionally needs that blueprint to have a passives extension.
        /// </summary>
        [Header("Engineers")]
        [SerializeField]
        [UniqueIdLinker(typeof(BuildingBlueprint))]
        private UniqueId _carDealerBuildingBlueprintUniqueID = UniqueId.Invalid;

        /// <summary>
        /// Stays Invalid until Initialize stores the country to open.
        /// </summary>
        private UniqueId _countryUId = UniqueId.Invalid;
    }
}
