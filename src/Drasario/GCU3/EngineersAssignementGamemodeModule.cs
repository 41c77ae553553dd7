/*
 * Tracks which owned engineers are assigned to which buildings in the current country, and turns
 * each assignment into a building passive. OnGameModeStart reads the country id and country
 * configuration that GetBuildingsSaveDataOfCurrentCountry needs, so it has to run before any
 * assignment or lookup. Assigning takes the first free engineer and checks the building's ranked
 * blueprint. It then records the engineer and the passive for the next level, saves three save
 * modules, and recomputes every vehicle's PI when that passive is a dynamic characteristic boost.
 * Removal clears all assignments and passives at once, and both paths notify subscribers through
 * the two events.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Drasario.Core.FileSystem;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.Core.Game;
using Drasario.GCU3.Save;
using Drasario.Common;
using Drasario.Racing.Catalogs;
using Drasario.GCU3.Game;

namespace Drasario.GCU3
{
    
    public partial class EngineersAssignementGamemodeModule : IGameModeModule
    {
        /// <summary>
        /// Handlers receive the engineer that was assigned and the blueprint id of the building it
        /// joined.
        /// </summary>
        public delegate void EngineerAssignedDelegate(UniqueId engineerUID, UniqueId buildingBlueprintUID);



        /// <summary>
        /// Save modules and save data cached once by the constructor; the methods below save these
        /// modules after changing assignments.
        /// </summary>
        GCU3EditablePerformanceShopSaveModule _editablePerformanceShopSaveModule;
        GCU3StaticPerformanceShopSaveModule _staticPerformanceShopSaveModule;
        GCU3OwnedBuildingSaveData _ownedBuildingSaveData;
        GCU3OwnedEngineersSaveData _ownedEngineersSaveData;


        /// <summary>
        /// Stays Invalid until OnGameModeStart finds a country in the game mode data.
        /// </summary>
        UniqueId _countryId = UniqueId.Invalid;
        
        /// <summary>
        /// Filled by OnGameModeStart only when the country checks pass;
        /// GetBuildingsSaveDataOfCurrentCountry compares _countryId against its country ids.
        /// </summary>
        CountryConfigurationDescription _countryConfiguration;
        BuildingCatalog _buildingCatalog;

        EngineerAssignedDelegate _engineerAssignedEvent;
        Action _allEngineersRemovedEvent;
        public event EngineerAssignedDelegate EngineerAssigned
        {
            add
            {
                // Removing before adding keeps a handler from being registered twice, so
                // subscribing the same handler again still calls it once per assignment.
                _engineerAssignedEvent -= value;
                _engineerAssignedEvent += value;
            }
            remove
            {
                _engineerAssignedEvent -= value;
            }
        }
        public event Action AllEngineersRemoved
        {
            add
            {
                // Same remove-then-add pattern as EngineerAssigned, so a handler runs once per
                // removal however often it subscribes.
                _allEngineersRemovedEvent -= value;
                _allEngineersRemovedEvent += value;
            }
            remove
            {
                _allEngineersRemovedEvent -= value;
            }
        }

        public EngineersAssignementGamemodeModule(IGameMode gameMode) : base(gameMode)
        {
            _editablePerformanceShopSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>();
            _staticPerformanceShopSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>();

            _ownedBuildingSaveData = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedBuildings;
            
            var gcu3PlayerSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            _ownedEngineersSaveData = gcu3PlayerSaveModule.PlayerSaveData.OwnedEngineers;

            _buildingCatalog = DatabaseManager.Instance.GetCatalog<BuildingCatalog>();
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();
            // Game mode data that doesn't implement ICountryGameModeData leaves the id Invalid and
            // ends the start below with an error.
            var countryGameModeData = GameMode.Data as ICountryGameModeData;
            _countryId = countryGameModeData != null ? countryGameModeData.CountryId : UniqueId.Invalid;
            
            if (_countryId == UniqueId.Invalid)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>("This gamemode has no Country !");
                return;
                
            }
            // Only checks that the id has a description; the description itself is discarded.
            if (!CountryCatalog.TryRetrieveDescription(in _countryId, out CountryDescription _))
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no CountryDescription associated with this id [{_countryId}] !");
                return;
            }
            // On an early return above, the configuration isn't loaded here, so it stays null
            // unless an earlier start filled it.
            if (!CountryCatalog.TryRetrieveConfiguration(out _countryConfiguration))
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no CountryConfigurationDescription !");
                return;
            }
        }
        
        /// <summary>
        /// Reads the player's owned-engineers save on each call rather than the cached field; the
        /// returned list is the save's own AssociatedEngineers, and engineers is null when the
        /// building has no entry.
        /// </summary>
        public bool TryGetEngineersAssignedOnGivenBuilding(UniqueId buildingBlueprintID, out IReadOnlyList<UniqueId> engineers)
        {
            if (SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedEngineers.TryGetBuildingEngineersSaveDataFromBuildingUID(buildingBlueprintID, out var buildingEngineersSaveData))
            {
                engineers = buildingEngineersSaveData.AssociatedEngineers;
                return true;
            }

            engineers = null;
            return false;
        }

        /// <summary>
        /// Returns the blueprint id of the building the engineer works in, or Invalid when the save
        /// records no assignment for it.
        /// </summary>
        public UniqueId GetEngineerCurrentAssignement(UniqueId engineerPersonalID)
        {
            if (SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedEngineers.TryGetEngineerBuildingAssignement(engineerPersonalID, out var buildingEngineersSaveData))
            {
                return buildingEngineersSaveData.BuildingBlueprintId;
            }

            return UniqueId.Invalid;
        }

        /// <summary>
        /// Get all engineers ID already assigned
        /// </summary>
        public List<UniqueId> GetAllEngineersAlreadyAssigned()
        {
            // Only buildings of the current country are scanned, so an engineer assigned in
            // another country's building is not in this list.
            var buildings = GetBuildingsSaveDataOfCurrentCountry();
            List<UniqueId> engineersAlreadyAssigned = new List<UniqueId>();
            foreach (GCU3BuildingSaveData building in buildings)
            {
                if(TryGetEngineersAssignedOnGivenBuilding(building.BlueprintUID, out var engineers))
                {
                    engineersAlreadyAssigned.AddRange(engineers);
                }
            }
            return engineersAlreadyAssigned;
        }
        /// <summary>
        /// Get all engineers ID not already assigned
        /// </summary>
        public List<UniqueId> GetAllFreeEngineers()
        {
            // récupérer la liste de tous les engineers
            var allEngineers = _ownedEngineersSaveData.OwnedEngineers;
            // récupérer la liste de tous les engineers d'id
            List<UniqueId> engineersAlreadyAssigned = GetAllEngineersAlreadyAssigned();
            // Compare les deux listes et ajoute a une liste que les id des engineers qui n'appartiennent pas a la 2 ème
            return allEngineers.Select(engineer => engineer.EngineerPersonalID).Where(id => !engineersAlreadyAssigned.Contains(id) && GetEngineerCurrentAssignement(id) == UniqueId.Invalid).ToList();
        }

        

        #region AssignEngineerOnBuilding
        /// <summary>
        /// Assigning an engineer to a building :
        /// <br/> Check if there is some free engineers.
        /// <br/> Check if there is a save for the building.
        /// <br/> Check if there is a blueprint associated with id.
        /// <br/> Check if the building is valid.
        /// <br/> Check if the building isn't full.
        /// <br/> Save the engineer.
        /// <br/> Save the building.
        /// <br/> Save passive.
        /// <br/> Trigger event.
        /// </summary>
        public async Task AssignEngineerOnGivenBuilding(UniqueId buildingBlueprintId)
        {
            #region Retrieve free engineer
            // Free means not in the current country's assigned list and with no assignment
            // anywhere in the save.
            List<UniqueId> freeEngineers = GetAllFreeEngineers();
            if (freeEngineers.Count <= 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no free engineers, you can't assign one to this building [{buildingBlueprintId}] !");
                return;
            }
            // The engineer is picked before the building checks; none of those checks changes the
            // save, so a failed check leaves nothing assigned.
            var freeEngineerUID = freeEngineers.First();
            #endregion


            #region Retrieve building save data
            // Linear search by blueprint id where the first matching save wins; only buildings of
            // the current country are searched, so another country's building fails here.
            List<GCU3BuildingSaveData> buildings = GetBuildingsSaveDataOfCurrentCountry();
            GCU3BuildingSaveData buildingSaveData = null;
            foreach (var building in buildings)
            {
                if (building.BlueprintUID == buildingBlueprintId)
                {
                    buildingSaveData = building;
                    break;
                }
            }

            if (buildingSaveData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no save for this building [{buildingBlueprintId}] !");
                return;
            }

            #endregion


            #region Retrieve building blueprint from catalog

            if (!_buildingCatalog.TryGetBlueprintOfId(buildingBlueprintId, out BuildingBlueprint buildingBlueprint))
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"Can't find this blueprint in the catalog : [{buildingBlueprintId}] !");
                return;
            }
            // Only ranked blueprints carry the PassivesExtension that maps engineer counts to
            // passive levels.
            if (!(buildingBlueprint is BuildingBlueprintRanked))
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"This is not a [BuildingBlueprintRanked] !");
                return;
            }
            BuildingBlueprintRanked buildingRankedBlueprint = buildingBlueprint as BuildingBlueprintRanked;

            if (buildingRankedBlueprint.PassivesExtension == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no [PassivesExtension] !");
                return;
            }

            #endregion


            #region Check building level

            GCU3OwnedEngineersSaveData ownedEngineersSaveData = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedEngineers;
            int desiredLevel = 1;

            // Number of passive levels, which is also the most engineers the building can take.
            int listCount = buildingRankedBlueprint.PassivesExtension.PassiveDataList.Count;
            int previousEngineersCount = 0;


            //The building already have associated engineers
            if (ownedEngineersSaveData.TryGetBuildingEngineersSaveDataFromBuildingUID(buildingBlueprintId, out GCU3BuildingEngineersSaveData allAssociatedEngineersInBuilding))
            {
                previousEngineersCount = allAssociatedEngineersInBuilding.AssociatedEngineers.Count;
                // Each engineer unlocks the next level: with 2 engineers already assigned, the new
                // one asks for level 3.
                desiredLevel = previousEngineersCount + 1;
            }

            // Example: a building with 3 passive levels and 3 engineers is full and refuses a
            // fourth; with no entry the count stays 0 and level 1 is requested.
            if (previousEngineersCount >= listCount)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"Can't assign more engineers on this building !");
                return;

            }

            //Retrieve passive id
            UniqueId passiveIdToAssign;
            // Level numbers start at 1, matching desiredLevel.
            if (!buildingRankedBlueprint.PassivesExtension.TryGetPassiveIdOfGivenLevel(desiredLevel, out passiveIdToAssign))
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"Can't find a passive for this level [{desiredLevel}] !");
                return;
            }
            #endregion


            #region Save engineer and building
            //retirer l'ingénieur dispo
            ownedEngineersSaveData.AddBuildingEngineer(buildingBlueprintId, freeEngineerUID);

            //Ajouter/Update le passif au legacypassive
            GetPassiveSaveOfCurrentCountry().TryAddNewPassive(passiveIdToAssign);
            // Same player save module the constructor read; it is saved after the two performance
            // shop modules.
            var playerSaveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>();

            // Saves run one after another, each awaited before the next starts.
            await _editablePerformanceShopSaveModule.TrySave();
            await _staticPerformanceShopSaveModule.TrySave();
            await playerSaveModule.TrySave();
            #endregion

            //check s'il faut recompute les params
            var passiveCatalog = DatabaseManager.Instance.GetCatalog<PassiveCatalog>();
            // Only a passive of type UnlockDynamicCharacteristicBoost triggers a recompute of
            // every vehicle's PI, which saves the player module a second time.
            var passive = passiveCatalog.GetDescription(passiveIdToAssign);
            if (passive.Passive is UnlockDynamicCharacteristicBoost)
            {
                await RecomputeAllVehiclesPi(playerSaveModule);
            }

            //event
            _engineerAssignedEvent?.Invoke(freeEngineerUID, buildingBlueprintId);
        }

        /// <summary>
        /// Writes the newly computed PI back into the vehicle's own save data; the true argument is
        /// passed through unchanged.
        /// </summary>
        private async Task ComputePiAndChangeSaveData(Drasario.GCU3.Vehicle.GCU3VehicleSaveData vehicleSaveData)
        {
            vehicleSaveData.PI = await GCU3PIComputingSingleton.Instance.ComputePiFromVehicleSaveData(vehicleSaveData, true);
        }

        private async Task RecomputeAllVehiclesPi(GCU3PlayerSaveModule playerSaveModule)
        {
            // Starts one PI computation per owned vehicle and waits for all of them before saving
            // once; each task only writes its own vehicle.
            await Task.WhenAll(playerSaveModule.PlayerSaveData.Vehicles.Select(v => ComputePiAndChangeSaveData(v)));
            await playerSaveModule.TrySave();
        }
        #endregion

        #region Remove
        /// <summary>
        /// Remove all engineers from all buildings
        /// </summary>
        public void RemoveAllEngineersFromBuildings()
        {
            // Runs synchronously: none of the async calls below is awaited.
            GCU3PlayerSaveModule playerSaveModule = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            // Clears assignments for every building in the save, whatever its country.
            playerSaveModule.PlayerSaveData.OwnedEngineers.RemoveAllAssociatedEngineers();
            // Clears every passive in the player's passive save, not only those tied to the
            // current country.
            GetPassiveSaveOfCurrentCountry().RemoveAllPassive();
            // The PI recompute is started but not awaited, so it can still be running when the
            // saves below start and when AllEngineersRemoved fires.
            _ = RecomputeAllVehiclesPi(playerSaveModule);


            _editablePerformanceShopSaveModule.TrySave();
            _staticPerformanceShopSaveModule.TrySave();
            playerSaveModule.TrySave(); 
            _allEngineersRemovedEvent?.Invoke();
        }
        #endregion


        #region Utility Methods
        /// <summary>
        /// Chooses building sources by country: the France id gives the static performance shop
        /// buildings, the Japan id gives the editable performance shop buildings followed by the
        /// owned buildings, and any other id gives an empty list. A new list is built on each call,
        /// so adding or removing items in it leaves the save's collections unchanged.
        /// </summary>
        List<GCU3BuildingSaveData> GetBuildingsSaveDataOfCurrentCountry()
        {
            var buildings = new List<GCU3BuildingSaveData>();
            if (_countryId == _countryConfiguration.FranceCountryDescriptionUid)
            {
                buildings.AddRange(_staticPerformanceShopSaveModule.PerfShopSaveData.Buildings);
            }
            else if (_countryId == _countryConfiguration.JapanCountryDescriptionUid)
            {
                buildings.AddRange(_editablePerformanceShopSaveModule.PerfShopSaveData.Buildings);
                buildings.AddRange(_ownedBuildingSaveData.OwnedBuildings);
            }
            return buildings;
        }
        /// <summary>
        /// The result doesn't depend on the current country: it is the player's single passives
        /// save.
        /// </summary>
        GCU3OwnedPassivesSaveData GetPassiveSaveOfCurrentCountry()
        {
            return TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.PassivesSaveData;
        }
        #endregion
    }
}
