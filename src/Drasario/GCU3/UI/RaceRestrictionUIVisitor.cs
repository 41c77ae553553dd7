/*
 * Turns a race's vehicle filters into pooled UI tags, one kind of tag per filter type, and marks
 * each tag as met or not by a set of candidate vehicles. Initialize copies the candidates and
 * creates the pools on first use. Each Visit overload for a filter type then narrows the shared
 * candidate list through IsEligible and activates a tag from the matching pool. GetSpawnedItems
 * gathers the tags of every pool, Reset returns them to their pools, and Delete tears the pools
 * down.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.UI
{
    public sealed class RaceRestrictionUIVisitor : IVehicleFilterVisitor, IDeletable
    {
        private CarRestrictionUIConfiguration              _uiConfiguration             = null;
        /// <summary>
        /// Working copy of the candidates; IsEligible removes entries from it, so it shrinks as
        /// filters are visited.
        /// </summary>
        private List<GCU3VehicleSaveData>                  _potentialVehicles           = null;
        private ComponentPool<CarRestrictionTag>           _carRestrictionTagPool       = null;
        private ComponentPool<StylePointsTag>              _stylePointsTagPool          = null;
        private ComponentPool<VehicleCategoryComponent>    _piRangeTagPool              = null;
        private ComponentPool<ConstructorTag>              _constructorTagPool          = null;
        private ComponentPool<DecadeTag>                   _decadeTagPool               = null;
        private ComponentPool<RegionTag>                   _regionTagPool               = null;

        /// <summary>
        /// Requires a prior Initialize, since the pools are used here without null checks.
        /// </summary>
        public void Delete()
        {
            _uiConfiguration = null;

            _carRestrictionTagPool.Delete();
            _stylePointsTagPool.Delete();
            _piRangeTagPool.Delete();
            _constructorTagPool.Delete();
            _decadeTagPool.Delete();
            _regionTagPool.Delete();

            if (_potentialVehicles != null)
            {
                _potentialVehicles.Clear();
                _potentialVehicles = null;
            }
        }

        public void Initialize(IReadOnlyList<GCU3VehicleSaveData> potentialVehicles, CarRestrictionUIConfiguration uiConfiguration)
        {
            _uiConfiguration = uiConfiguration;

            // The entries are copied into this object's own list, so pruning in IsEligible never
            // alters the caller's list.
            _potentialVehicles ??= new List<GCU3VehicleSaveData>();
            _potentialVehicles.Clear();
            _potentialVehicles.AddRange(potentialVehicles);

            // ??= builds each pool only on the first Initialize, from that call's configuration;
            // later calls keep the existing pools and their prefabs.
            _carRestrictionTagPool ??= new ComponentPool<CarRestrictionTag>(_uiConfiguration.CarRestrictionPrefab);
            _stylePointsTagPool    ??= new ComponentPool<StylePointsTag>(_uiConfiguration.StylePointsRestrictionPrefab);
            _piRangeTagPool        ??= new ComponentPool<VehicleCategoryComponent>(_uiConfiguration.CategoryComponentTag);
            _constructorTagPool    ??= new ComponentPool<ConstructorTag>(_uiConfiguration.ConstructorTagPrefab);
            _decadeTagPool         ??= new ComponentPool<DecadeTag>(_uiConfiguration.DecadeRestrictionPrefab);
            _regionTagPool         ??= new ComponentPool<RegionTag>(_uiConfiguration.RegionDescriptionTag);
        }

        /// <summary>
        /// Produces no tag and leaves the candidate list untouched.
        /// </summary>
        public void Visit(CompositeVehicleFilter visitedFilter)
        {
            
        }

        public void Visit(ModelVehicleFilter visitedFilter)
        {
            // Eligibility is computed once and applied to every model tag this filter produces.
            bool isEligible = IsEligible(visitedFilter);
            VehicleCatalogData vehicleCatalogData = DatabaseManager.Instance.GetCatalog<VehicleCatalog>().Data;

            IReadOnlyList<UniqueId> eligibleVehiclesId = visitedFilter.EligibleVehicleModelUIDs;
            int nbEligibleVehiclesId = eligibleVehiclesId.Count;

            // One tag per listed model ID, each showing that model's vehicle description.
            for (int i = 0; i < nbEligibleVehiclesId; ++i)
            {
                CarRestrictionTag tag = _carRestrictionTagPool.GetOrCreateItem();
                UniqueId vehicleModelId = eligibleVehiclesId[i];

                if (!vehicleCatalogData.TryGetVehicleModel(vehicleModelId, out VehicleModel vehicleModel))
                {
                    IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Failed to retrieve VehicleModel of id {vehicleModelId}");
                    continue;
                }

                tag.Initialize(vehicleModel.VehicleDescription);
                tag.SetEligibility(isEligible);
                tag.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Produces no tag and leaves the candidate list untouched.
        /// </summary>
        public void Visit(VehicleCategoryVehicleFilter visitedFilter)
        {
            
        }

        public void Visit(VisualScoreVehicleFilter visitedFilter)
        {
            bool isEligible = IsEligible(visitedFilter);

            StylePointsTag tag = _stylePointsTagPool.GetOrCreateItem();
            tag.Initialize(visitedFilter.VisualScoreRequired);
            tag.SetEligibility(isEligible);
            tag.gameObject.SetActive(true);
        }

        public void Visit(PIRangeVehicleFilter visitedFilter)
        {
            bool isEligible = IsEligible(visitedFilter);
            // The category shown comes from the filter's minimum IP only.
            VehicleCategory category = GCU3VehicleCategoryHelper.GetCategoryOfIp(visitedFilter.MinimumIP);

            VehicleCategoryComponent tag = _piRangeTagPool.GetOrCreateItem();
            tag.Initialize(category);
            tag.SetEligibility(isEligible);
            tag.gameObject.SetActive(true);
        }

        public void Visit(ConstructorVehicleFilter visitedFilter)
        {
            bool isEligible = IsEligible(visitedFilter);
            VehicleCatalogData catalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>().Data;
            VehicleConstructor constructor = catalog.Configuration.FindConstructor(visitedFilter.ConstructorUId);

            ConstructorTag tag = _constructorTagPool.GetOrCreateItem();
            tag.Initialize(constructor);
            tag.SetEligibility(isEligible);
            tag.gameObject.SetActive(true);
        }

        public void Visit(YearRangeVehicleFilter visitedFilter)
        {
            bool isEligible = IsEligible(visitedFilter);
            // The decade sprite is picked from the filter's construction year range, and only its
            // asset GUID is handed to the tag.
            var spriteAssetReference = _uiConfiguration.DecadeUISettingsContainer.GetDecadeSpriteForRange(visitedFilter.MinConstructionYear, visitedFilter.MaxConstructionYear);

            DecadeTag tag = _decadeTagPool.GetOrCreateItem();
            tag.Initialize(spriteAssetReference.AssetGUID);
            tag.SetEligibility(isEligible);
            tag.gameObject.SetActive(true);
        }

        public void Visit(RegionVehicleFilter visitedFilter)
        {
            bool isEligible = IsEligible(visitedFilter);
            RegionSettings regionSettings = DatabaseManager.Instance.GetScriptableObject<RegionSettingsContainer>().GetSettingsOfId(visitedFilter.RegionSettingsUId);

            RegionTag tag = _regionTagPool.GetOrCreateItem();
            // Region and nationality filters share this pool, and a pooled tag may already have
            // been initialized, so ReleaseAssets runs ahead of Initialize.
            tag.ReleaseAssets();
            tag.Initialize(regionSettings);
            tag.SetEligibility(isEligible);
            tag.gameObject.SetActive(true);
        }

        public void Visit(NationalityVehicleFilter visitedFilter)
        {
            bool isEligible = IsEligible(visitedFilter);
            VehicleCatalogData catalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>().Data;
            VehicleNationality nationality = catalog.Configuration.FindNationality(visitedFilter.NationalityUId);

            // Nationality filters reuse the region tag and its pool, with the same
            // release-then-initialize order.
            RegionTag tag = _regionTagPool.GetOrCreateItem();
            tag.ReleaseAssets();
            tag.Initialize(nationality);  
            tag.SetEligibility(isEligible);
            tag.gameObject.SetActive(true);
        }
        
        /// <summary>
        /// Returns every spawned tag to its pool but leaves the candidate list as pruned;
        /// Initialize has to run again to restore the full set.
        /// </summary>
        public void Reset()
        {
            _carRestrictionTagPool.ReturnInstancesToPool();
            _stylePointsTagPool.ReturnInstancesToPool();
            _piRangeTagPool.ReturnInstancesToPool();
            _constructorTagPool.ReturnInstancesToPool();
            _decadeTagPool.ReturnInstancesToPool();
            _regionTagPool.ReturnInstancesToPool();
        }

        /// <summary>
        /// Built fresh on each call, in fixed pool order: car, style points, category, constructor,
        /// decade, region.
        /// </summary>
        public List<IUITag> GetSpawnedItems()
        {
            List<IUITag> spawnedTags = new List<IUITag>();
            spawnedTags.AddRange(_carRestrictionTagPool.Instances);
            spawnedTags.AddRange(_stylePointsTagPool.Instances);
            spawnedTags.AddRange(_piRangeTagPool.Instances);
            spawnedTags.AddRange(_constructorTagPool.Instances);
            spawnedTags.AddRange(_decadeTagPool.Instances);
            spawnedTags.AddRange(_regionTagPool.Instances);
            return spawnedTags;
        }
        
        /// <summary>
        /// Removes every candidate the filter rejects and reports whether any remain, so each
        /// result also reflects all filters visited before it. Example: with 3 candidates, a filter
        /// rejecting 2 leaves 1 and returns true; a next filter rejecting that one returns false,
        /// and every later filter then also returns false.
        /// </summary>
        private bool IsEligible(IVehicleFilter filter)
        {
            // Walking backwards keeps RemoveAt from skipping the entry that slides into the
            // removed slot.
            for (int i = _potentialVehicles.Count - 1; i >= 0; i--)
            {
                GCU3VehicleSaveData vehicle = _potentialVehicles[i];

                if (!filter.IsEligible(vehicle))
                {
                    _potentialVehicles.RemoveAt(i);
                }
            }

            return _potentialVehicles.Count > 0;
        }
    }
}
