using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Engineers;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// A GameMode module for PerformanceShop (so for career only at the time) that manage Engineers instances and liftime.
    /// </summary>
    public sealed class EngineersManagementModule : IGameModeModule
    {
        /// <summary>
        /// The name of the parent game object that will possess all instantiated engineers
        /// </summary>
        private const string ENGINEERS_GAMEOBJECT_NAME = "Engineers";
        
        /// <summary>
        /// The gameMode
        /// </summary>
        private PerformanceShopGameMode _shop;

        /// <summary>
        /// The parameters
        /// </summary>
        private EngineersManagementModuleParameters _parameters;
        
        /// <summary>
        /// The engineers data list to init
        /// </summary>
        private IReadOnlyList<GCU3EngineerSaveData> _engineersData;
        
        /// <summary>
        /// A potential Zoning Restriction to be overriden for the Engineers (to restrict their zones for instance) 
        /// </summary>
        private IZoningRestriction _zoningRestriction;

        /// <summary>
        /// Slots on the world to be occupied by engineers that dont have jobs or have missing POI for their job.<br/>
        /// Will be updated when buildings are dynamically added or removed.
        /// </summary>
        private EngineersPOIModule _poiModule;

        /// <summary>
        /// The module in charge of engineer assignement (to be refreshed when buildings are dynamically added or removed)
        /// </summary>
        private EngineersAssignementGamemodeModule _assignementModule;

        /// <summary>
        /// The parent transform that will contain instantiated engineers.
        /// </summary>
        private Transform _engineersParent;

        /// <summary>
        /// All engineers instantted
        /// </summary>
        private List<GCU3Engineer> _instantiatedEngineers;

        /// <summary>
        /// A buffer of currently loading engineers handle (to release on GM dispose)
        /// </summary>
        private Dictionary<object, AsyncOperationHandle<GameObject>> _engineerLoadingHandles = new Dictionary<object, AsyncOperationHandle<GameObject>>();
        
        /// <summary>
        /// A buffer of all POIs indexed by there buildings for on the fly edition.
        /// </summary>
        private Dictionary<IBuilding, IEngineerPOIProvider> _POIProvidersByBuilding = new Dictionary<IBuilding, IEngineerPOIProvider>();

        /// <summary>
        /// Init
        /// </summary>
        public EngineersManagementModule(PerformanceShopGameMode gameMode, EngineersManagementModuleParameters parameters, IReadOnlyList<GCU3EngineerSaveData> engineersData, IZoningRestriction zoningRestriction = default)
        : base(gameMode)
        {
            // The module keeps its own typed reference to the game mode because the shop's events,
            // data and settings are read from the PerformanceShopGameMode type, not from the base
            // module's GameMode.
            _shop = gameMode;
            _parameters = parameters;
            _engineersData = engineersData;
            EnforceZoningRestriction(zoningRestriction);
            // Every engineer is instantiated under this object, so destroying it in Delete also
            // removes any engineer left over from an interrupted load.
            _engineersParent = new GameObject(ENGINEERS_GAMEOBJECT_NAME).transform;
            _engineersParent.SetParent(gameMode.transform);
        }
        
        /// <summary>
        /// Dispose
        /// </summary>
        public override void Delete()
        {
            // Each handle is keyed by runtime key, so a prefab shared by several engineers is
            // released exactly once here.
            foreach (var kvp in _engineerLoadingHandles) kvp.Value.Release();
            _engineerLoadingHandles.Clear();
            _POIProvidersByBuilding.Clear();
            _shop = null;
            _parameters = null;
            _engineersData = null;
            _zoningRestriction = null;
            _poiModule = null;
            _assignementModule = null;
            if (_instantiatedEngineers != null)
            {
                // Only the instances are destroyed; the prefab handles were already released
                // through _engineerLoadingHandles above.
                foreach (var engineer in _instantiatedEngineers) Object.Destroy(engineer.gameObject); // no release for Instantiated Gameobjects as Addressable automatically release them on destroy.
                _instantiatedEngineers = null;
            }
            Object.Destroy(_engineersParent.gameObject);
            _engineersParent = null;
            base.Delete();
        }

        /// <summary>
        /// Overriden to retrieve POI module and AssignementModule
        /// </summary>
        /// <param name="gameModeRequiredOperations"></param>
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);
            // Both modules are optional: if either is missing the field stays null, and every
            // later use checks for null before calling it.
            GameMode.TryGetFirstModuleOfType(out _poiModule);
            GameMode.TryGetFirstModuleOfType(out _assignementModule);
            // Instantiation runs as a required pre-start operation so that _instantiatedEngineers
            // is complete before OnGameModeStart spawns and assigns them.
            gameModeRequiredOperations.AddOperation(new AsyncOperationTask(InstantiateEngineersTask, "Instantiate engineers"));
        }
        
        /// <summary>
        /// Start the module
        /// </summary>
        public override void OnGameModeStart()
        {
            base.OnGameModeStart();
            if (_instantiatedEngineers != null)
            {
                // This pairs _instantiatedEngineers[i] with _engineersData[i] by index. Loading
                // keeps only the save data of instantiated engineers, so both lists stay aligned.
                for (var i = 0; i < _instantiatedEngineers.Count; i++)
                {
                    SpawnEngineer(_instantiatedEngineers[i], _engineersData[i]);
                    RefreshAssignement(_instantiatedEngineers[i], _engineersData[i]);
                }
            }
            
            if (_assignementModule != null)
            {
                _assignementModule.EngineerAssigned += OnEngineerAssigned;
                _assignementModule.AllEngineersRemoved += OnAllEngineersRemoved;
            }
            
            // These subscriptions must stay matched one for one with the unsubscriptions in
            // OnGameModeStop, or a stopped module would still react to building changes.
            _shop.BuildingAdded += OnBuildingAdded;
            _shop.BuildingDestroyed += OnBuildingDestroyed;
        }

        /// <summary>
        /// Stop the module
        /// </summary>
        public override void OnGameModeStop()
        {
            base.OnGameModeStop();
            if (_assignementModule != null)
            {
                _assignementModule.EngineerAssigned -= OnEngineerAssigned;
                _assignementModule.AllEngineersRemoved -= OnAllEngineersRemoved;                
            }
            
            _shop.BuildingAdded -= OnBuildingAdded;
            _shop.BuildingDestroyed -= OnBuildingDestroyed;
        }
        
        /// <summary>
        /// Call this to enforce a zoning restriction on engineers (to restrict their zone for instance)
        /// </summary>
        public void EnforceZoningRestriction(IZoningRestriction zoningRestriction)
        {
            // Assigning the same restriction again does nothing. Calling this from the constructor
            // only sets the field, since no engineer exists yet.
            if (_zoningRestriction == zoningRestriction) return;
            _zoningRestriction = zoningRestriction;
            if (_instantiatedEngineers != null)
            {
                foreach (var instantiatedEngineer in _instantiatedEngineers) instantiatedEngineer.OverrideZoningRestriction(_zoningRestriction);
            }
        }
        
        /// <summary>
        /// The task instantiating in new GameObject all the engineers
        /// </summary>
        /// <returns></returns>
        private async Task InstantiateEngineersTask()
        {
            // _engineersData must not be null here; an empty list returns early and leaves
            // _instantiatedEngineers null, which every later use checks for.
            var engineersCount = _engineersData.Count;
            
            if (engineersCount == 0) // dont go further if we dont have engineers
            {
                return;
            }
            
            // retrieve catalog content
            var engineerCatalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<EngineerCatalog>();
            var countryId = _shop.ShopData.CountryId;
            
            // gather the load tasks of all Prefabs
            List<Task<GameObject>> assetsLoadingTasks = new List<Task<GameObject>>();
            List<GCU3EngineerSaveData> loadingSaveData = new List<GCU3EngineerSaveData>();
            // All loads are started before any is awaited, so the prefabs load in parallel while
            // the engineers are still instantiated in save-data order.
            foreach (var store in _engineersData)
            {
                if (engineerCatalog.GetDescription(store.EngineerDescriptionUId) == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>($"Engineer SaveData {store} has no {nameof(EngineerDescription)}. Ignoring.");
                    continue;
                }
                // Save data with no description adds no task. Each task keeps its save data at the
                // same index in loadingSaveData.
                assetsLoadingTasks.Add(LoadEngineerBodyPrefab(engineerCatalog.GetDescription(store.EngineerDescriptionUId), countryId));
                loadingSaveData.Add(store);
            }
            
            // await all instantiations in order, trying to mimic potential async behaviour when not loading from load context (to not freeze the game)
            _instantiatedEngineers = new List<GCU3Engineer>(engineersCount);
            var instantiatedSaveData = new List<GCU3EngineerSaveData>(engineersCount);
            for (var loadingIndex = 0; loadingIndex < assetsLoadingTasks.Count; loadingIndex++)
            {
                // A prefab that failed to load comes back as null and is skipped, together with
                // its save data.
                var loadedPrefab = await assetsLoadingTasks[loadingIndex];

                if (loadedPrefab == null) continue; // error are raised in sub function
                var instances = await Object.InstantiateAsync(loadedPrefab, _engineersParent);
                // Exactly one instance per prefab is expected; any other count aborts the whole
                // task with an exception.
                if (instances.Length != 1)
                {
                    throw new IndexOutOfRangeException($"Issue when instantiating engineers, instantiated {instances.Length} gameobjects for 1 save data !");
                }
                _instantiatedEngineers.Add(instances[0].GetComponent<GCU3Engineer>());
                instantiatedSaveData.Add(loadingSaveData[loadingIndex]);
            }
            _engineersData = instantiatedSaveData;
            
            // not releasing handled because it is handled by destroying GameObject passed instantiating
        }

        /// <summary>
        /// Load an Engineer's body prefab using Addressable
        /// </summary>
        /// <param name="engineerDescription">the description to be loaded</param>
        /// <param name="countryId">the current country id</param>
        /// <returns>Null If an error occurs otherwise the asset if Right {@link EngineerCountryOutfit#BodyPrefab}</returns>
        private async Task<GameObject> LoadEngineerBodyPrefab(EngineerDescription engineerDescription, UniqueId countryId)
        {
            if (engineerDescription == null) throw new ArgumentNullException(nameof(engineerDescription));
            var outfit = engineerDescription.GetOutfitForCountry(countryId);
            if (outfit == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>($"Engineer {engineerDescription} has no {nameof(EngineerCountryOutfit)} for country {countryId}. Cannot instantiate !");
                return null;
            }
            if (outfit.BodyPrefab.RuntimeKeyIsValid() == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>($"Engineer {engineerDescription} has no valid addressable for {nameof(EngineerCountryOutfit.BodyPrefab)} for country {countryId}. Cannot instantiate !");
                return null;
            }

            var runtimeKey = outfit.BodyPrefab.RuntimeKey;
            // Engineers that share a body prefab reuse one handle and one load, so a key is never
            // loaded twice.
            if (!_engineerLoadingHandles.TryGetValue(runtimeKey, out var handle))
            {
                // memory : caching loading Addressable handles for dynamic removal of Dynamic loaded assets
                handle = Addressables.LoadAssetAsync<GameObject>(runtimeKey);
                // The handle is cached before its validity is checked, so an invalid handle is
                // still released in Delete.
                _engineerLoadingHandles[runtimeKey] = handle;
            
                if (handle.IsValid() == false)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>(
                        $"There was an issue when loading Engineer {engineerDescription} for country {countryId}. The handle is invalid ! Key was {runtimeKey}.");
                    return null;
                }
            }

            return await handle.Task;
        }

        /// <summary>
        /// Spawn on the loaded prefab on an entrance or idle position
        /// </summary>
        private void SpawnEngineer(GCU3Engineer engineer, GCU3EngineerSaveData engineerSaveData)
        {
            engineer.OverrideZoningRestriction(_zoningRestriction);
            if (_poiModule != null) engineer.SetPOIProvider(_poiModule);
            ComputeSpawn(engineer, engineerSaveData, out var initialPosition, out var initialRotation);
            engineer.SetPositionAndRotation(initialPosition, initialRotation);
        }

        /// <summary>
        /// Compute the initial thansform of this engineer<br/>
        /// If an Entrance is picked it is known in pss presistent data to avoid always coming in once left the building
        /// </summary>
        private void ComputeSpawn(GCU3Engineer engineer, GCU3EngineerSaveData engineerSaveData, out Vector3 position, out Quaternion rotation)
        {
            var countryId = _shop.ShopData.CountryId;
            // The entrance is used only on the first spawn in a shop with a new country id; after
            // that the stored id matches and the engineer spawns in the roaming zone.
            if (countryId != engineerSaveData.LastVisitedPerformanceShopUId)
            {
                // update save data
                engineerSaveData.LastVisitedPerformanceShopUId = countryId;
                
                //chose an entrance for you
                var shopEntrances = ((PerformanceShopGameModeSettings)_shop.ModeSettings).Entrances;
                var entrance = shopEntrances?.GetRandomElement();
                if (entrance != null)
                {
                    position = entrance.RandomizeEntrancePoint();
                    rotation = entrance.transform.rotation;
                    return;
                }
            }

            // or place you in Roaming Zone
            position = engineer.ZoningRestriction?.ChoseRoamingTargetLocation() ?? _engineersParent.position;
            // Roaming spawns face a random yaw between -180 and 180 degrees around the vertical
            // axis.
            rotation = Quaternion.AngleAxis(Random.Range(-180f, 180f), Vector3.up);
        }
        
        /// <summary>
        /// Try to find a building engineer personal ID is assigned to, and assign him to work
        /// </summary>
        private void RefreshAssignement(GCU3Engineer engineer, GCU3EngineerSaveData engineerSaveData)
        {
            var buildingAssigned = GetEngineerAssignedBuilding(engineerSaveData.EngineerPersonalID);
            TryAssignEngineerToBuilding(engineer, buildingAssigned);
        }

        /// <summary>
        /// Try to assign one engineer to one building for POI command.<br/>
        /// If the building is null, the engineer is becoming idle.<br/>
        /// If the building is not null but does not have any POI yet, an fake POI is created specifically for this engineer and this building
        /// </summary>
        private void TryAssignEngineerToBuilding(GCU3Engineer engineer, IBuilding targetBuilding)
        {
            IEngineerPOIProvider assignedBuildingPOIProvider = null;
            // A null building skips the lookup and passes null on, which makes the engineer idle.
            // A building gets one provider that all its engineers share.
            if (targetBuilding != null && !_POIProvidersByBuilding.TryGetValue(targetBuilding, out assignedBuildingPOIProvider))
            {
                assignedBuildingPOIProvider = new AssignedBuildingPOIProvider(_poiModule, targetBuilding);
                _POIProvidersByBuilding[targetBuilding] = assignedBuildingPOIProvider;
            }
            
            engineer.SetWorkingAssignement(assignedBuildingPOIProvider);
        }

        /// <summary>
        /// Get the target POI of a given building
        /// </summary>
        private IBuilding GetEngineerAssignedBuilding(UniqueId engineerPersonalID)
        {
            if (_assignementModule == null) return null;
            var assignedBuilding = _assignementModule.GetEngineerCurrentAssignement(engineerPersonalID);
            // UniqueId.Invalid means no assignment. An id whose building is not currently built
            // also returns null, which makes the engineer idle.
            if (assignedBuilding == UniqueId.Invalid) return null; // no building assigned to this engineer
            
            foreach (var building in _shop.CurrentBuildings)
            {
                if (building.BuildingUId == assignedBuilding) return building;
            }

            return null;
        }

        /// <summary>
        /// An engineer has been assigned (or unassigned) for a building<br/>
        /// Re-affect him to his new or reuinted building
        /// </summary>
        private void OnEngineerAssigned(UniqueId engineerUID, UniqueId buildingBlueprintUID)
        {
            if (_instantiatedEngineers != null)
            {
                // The engineer is found by personal ID, but its save data is reached through the
                // same index, so this relies on both lists staying aligned.
                for (int i = 0; i < _instantiatedEngineers.Count; i++)
                {
                    if (_engineersData[i].EngineerPersonalID == engineerUID) RefreshAssignement(_instantiatedEngineers[i], _engineersData[i]);
                }
            }
        }

        /// <summary>
        /// All engineers became idle
        /// </summary>
        private void OnAllEngineersRemoved()
        {
            if (_instantiatedEngineers != null)
            {
                for (int i = 0; i < _instantiatedEngineers.Count; i++)
                {
                    TryAssignEngineerToBuilding(_instantiatedEngineers[i], null);
                }
            }
        }
        
        /// <summary>
        /// A building was added, creating new POI<br/>
        /// Check if an engineer has been assigned on this newly added building and then assign him to work
        /// </summary>
        private void OnBuildingAdded(IBuilding addedBuilding)
        {
            if (_assignementModule == null || _instantiatedEngineers == null) return;
            
            var saveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>();
            var playerSaveData = saveModule.PlayerSaveData;
            // The assignment is read from the player's save data rather than from the assignment
            // module, and a building with no save entry changes nothing.
            if (!playerSaveData.OwnedEngineers.TryGetBuildingEngineersSaveDataFromBuildingUID(addedBuilding.BuildingUId, out var buildingEngineersSaveData)) return;
            var assignedEngineerIDs = buildingEngineersSaveData.AssociatedEngineers;
            for (int i = 0; i < _instantiatedEngineers.Count; i++)
            {
                if (assignedEngineerIDs.Contains(_engineersData[i].EngineerPersonalID))
                {
                    TryAssignEngineerToBuilding(_instantiatedEngineers[i], addedBuilding);
                }
            }
        }
        
        /// <summary>
        /// A building was destroyed invalidating its POIs.<br/>
        /// All engineer unassigned to this building are now idle.
        /// </summary>
        private void OnBuildingDestroyed(IBuilding removedBuilding)
        {
            if (_POIProvidersByBuilding.TryGetValue(removedBuilding, out var poiProvider))
            {
                // This dereferences _instantiatedEngineers without a null check; it only runs when
                // a provider exists, and a provider is only made for an instantiated engineer.
                for (var i = 0; i < _instantiatedEngineers.Count; i++)
                {
                    // Only engineers still working through this building's provider become idle;
                    // engineers already moved elsewhere are left as they are.
                    if (_instantiatedEngineers[i].GetWorkingAssignement() == poiProvider) _instantiatedEngineers[i].SetWorkingAssignement(null);
                }

                // The provider is disposed before its entry is removed, so a building that is
                // added again gets a new provider.
                if (poiProvider is IDisposable disposableProvider) disposableProvider.Dispose();
                _POIProvidersByBuilding.Remove(removedBuilding);
            }
        }
    }
}
