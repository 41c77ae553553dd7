/*
 * Drives the free-roam menu of the performance shop. Its title follows the selected building, and
 * its help bar lists edition, lift and store actions according to game-mode permissions and cursor
 * selection flags. From here the player can hand off to the edition menu. Initialize must run
 * first: it finds the menu container module, then takes the edition menu from the spawned
 * container or waits for the container's PrefabInstantiated event, and it caches the building
 * catalog. RefreshUI and SetCursorSelectionFlags store the state that TitleLocalizedTextKey and
 * GetHelpBarElementUniqueIds read when the bars are rebuilt.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class FreeRoamMenu : IRefreshableEdgeBarsMenu<FreeRoamMenuContext>
    {
        /// <summary>
        /// Help bar element added only when the game mode's permissions include CanEnterEdition;
        /// the linker attribute ties the serialized id to a HelpBarElement.
        /// </summary>
        [SerializeField] 
        [UniqueIdLinker(typeof(HelpBarElement))] 
        private UniqueId _enterEditionTopBarItemUID = UniqueId.Invalid;

        [SerializeField] 
        [UniqueIdLinker(typeof(HelpBarElement))]
        private UniqueId _storeVehicleTopBarItemUID = UniqueId.Invalid;
        /// <summary>
        /// Lift and store entries are added together, lift first, only while the cursor selection
        /// flags include Vehicle.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(HelpBarElement))]
        private UniqueId _liftVehicleTopBarItemUID = UniqueId.Invalid;
        
        /// <summary>
        /// Set either directly in Initialize or later by OnContainerInstantiated; EnterEditionMode
        /// relies on it being set by then.
        /// </summary>
        private EditionMenu _editionMenu;
        
        private BuildingCatalog _buildingCatalog;
        
        /// <summary>
        /// Starts as Building only, so vehicle entries stay off the help bar until
        /// SetCursorSelectionFlags adds the Vehicle flag.
        /// </summary>
        private CursorSelectionFlags _cursorSelectionFlags = CursorSelectionFlags.Building;

        /// <summary>
        /// Blueprint id of the selected building, or Invalid when none; set by RefreshUI and reset
        /// by Initialize.
        /// </summary>
        private UniqueId _currentBuildingUniqueId = UniqueId.Invalid;

        public override string TitleLocalizedTextKey
        {
            get
            {
                // The blueprint name replaces the default title only when an id is set, the
                // catalog knows it and it is not furniture; furniture and unknown ids fall back to
                // the base key.
                if (_currentBuildingUniqueId != UniqueId.Invalid && 
                    _buildingCatalog.TryGetBlueprintOfId(_currentBuildingUniqueId, out var buildingBlueprint) &&
                    buildingBlueprint.Category != BuildingCategory.Furniture)
                {
                    return buildingBlueprint.LocalizedName.Identifier;
                }

                return base.TitleLocalizedTextKey;
            }
        }

        protected override void OnDestroy()
        {
            _editionMenu = null;
            
            _buildingCatalog = null;
            
            base.OnDestroy();
        }

        public void Initialize()
        {
            if (!BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule performanceShopMenuContainerModule))
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>
                (
                       GetType().Name,
                       "Couldn't retrieve PerformanceShopMenuContainermodule"
               );
                
                return;
            }
            
            // If the container prefab is not spawned yet, the edition menu is fetched later
            // through the PrefabInstantiated event instead.
            if (((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstance == null)
                ((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstantiated += OnContainerInstantiated;
            else
                _editionMenu = ((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstance.EditionMenu;
            
            // The catalog is looked up once and kept across later Initialize calls.
            if (_buildingCatalog == null)
            {
                _buildingCatalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<BuildingCatalog>();
            }
            
            // Clearing the selection makes the title fall back to the base key until RefreshUI
            // supplies a building.
            _currentBuildingUniqueId = UniqueId.Invalid;
        }
        
        public override void Show()
        {
            base.Show();
            
            ((IMenu)this).EnableUI(true);
        }

        /// <summary>
        /// Null save data means no building is selected. Both bars are then refreshed so the title
        /// and help entries are rebuilt from the new state.
        /// </summary>
        public void RefreshUI(GCU3BuildingSaveData buildingSaveData)
        {
            if (buildingSaveData == null)
            {
                _currentBuildingUniqueId = UniqueId.Invalid;
            }
            else
            {
                _currentBuildingUniqueId = buildingSaveData.BlueprintUID;
            }
            
            RequestTopBarRefresh();
            RequestHelpBarRefresh();
        }

        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            List<UniqueId> topBarUniqueIds = new List<UniqueId>();

            // Resulting order is edition, lift, store, then the base entries; for example, with
            // CanEnterEdition granted and Vehicle flagged, the list starts with those three ids
            // before the base ones.
            if ((PerformanceShopGameMode.Current.GetPermissions() & PermissionFlags.CanEnterEdition) == PermissionFlags.CanEnterEdition)
            {
                topBarUniqueIds.Add(_enterEditionTopBarItemUID);
            }

            if ((_cursorSelectionFlags & CursorSelectionFlags.Vehicle) == CursorSelectionFlags.Vehicle)
            {
                topBarUniqueIds.Add(_liftVehicleTopBarItemUID);
                topBarUniqueIds.Add(_storeVehicleTopBarItemUID);
            }

            topBarUniqueIds.AddRange(base.GetHelpBarElementUniqueIds());
            
            return topBarUniqueIds;
        }

        public void EnterEditionMode()
        {
            var editionSequence = PerformanceShopGameMode.Current.GetSequence<EditionSequence>();
            // The edition menu is initialized with the game mode's EditionSequence before it is
            // shown, and this menu's UI stays disabled while edition is active.
            _editionMenu.Initialize(editionSequence);
            ((IMenu)_editionMenu).Show();
            
            ((IMenu)this).EnableUI(false);
        }

        /// <summary>
        /// Only stores the flags; the help bar shows the change when it is next rebuilt, such as
        /// after RefreshUI.
        /// </summary>
        public void SetCursorSelectionFlags(CursorSelectionFlags cursorSelectionFlags)
        {
            _cursorSelectionFlags = cursorSelectionFlags;
        }
        
        /// <summary>
        /// Reads the edition menu from the module's PrefabInstance rather than from the passed
        /// container, and unsubscribes so it runs once per subscription.
        /// </summary>
        private void OnContainerInstantiated(PerformanceShopMenuContainer container)
        {
            if (!BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule performanceShopMenuContainerModule))
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>
                    (
                           GetType().Name,
                           "Couldn't retrieve PerformanceShopMenuContainermodule"
                    );
                
                return;
            }
            
            ((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstantiated -= OnContainerInstantiated;
                
            _editionMenu = ((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstance.EditionMenu;
        }
    }
}
