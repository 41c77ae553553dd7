/*
 * Builds the resource handlers for one vehicle actor from its save data, with the quality tags
 * passed to the parts and shadow handlers. Each handler is registered through AddResourcesHandler
 * and kept in a field. The async members await a handler's LoadAllAssets and, for the hierarchy,
 * then instantiate from the loaded assets. Decals are refreshed from a customization module on
 * request. Delete drops every handler reference before the base Delete runs.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Game;
using Drasario.Racing.Audio;
using Drasario.Racing.Vehicle.Save;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorResourcesModule : IVehicleActorResourcesModule
    {
        private VehicleActorHierarchyResourcesHandler _hierarchyResourcesHandler;
        private VehicleActorPartsResourcesHandler _partsResourcesHandler;
        private VehicleActorDecalsResourcesHandler _decalsResourcesHandler;
        /// <summary>
        /// Unlike the other handlers, this one has no public accessor and is reached only through
        /// LoadAudio.
        /// </summary>
        private VehicleActorSoundsResourcesHandler _soundsResourcesHandler;
        private VehicleActorShadowResourcesHandler _shadowResourcesHandler;

        public VehicleActorHierarchyResourcesHandler HierarchyResourcesHandler => _hierarchyResourcesHandler;

        public VehicleActorPartsResourcesHandler PartsResourcesHandler => _partsResourcesHandler;

        public VehicleActorDecalsResourcesHandler DecalsResourcesHandler => _decalsResourcesHandler;

        public VehicleActorShadowResourcesHandler ShadowResourcesHandler => _shadowResourcesHandler;

        /// <summary>
        /// Creates and registers the handlers in a fixed order: hierarchy, parts, decals, sounds,
        /// shadow. Parts and shadow also receive the user quality tags.
        /// </summary>
        public VehicleActorResourcesModule(VehicleSaveData vehicleSaveData, UserQualityTags userQualityTags)
        {
            _hierarchyResourcesHandler = new VehicleActorHierarchyResourcesHandler(vehicleSaveData);
            AddResourcesHandler(_hierarchyResourcesHandler);

            _partsResourcesHandler = new VehicleActorPartsResourcesHandler(vehicleSaveData, userQualityTags);
            AddResourcesHandler(_partsResourcesHandler);

            _decalsResourcesHandler = new VehicleActorDecalsResourcesHandler(vehicleSaveData);
            AddResourcesHandler(_decalsResourcesHandler);

            _soundsResourcesHandler = new VehicleActorSoundsResourcesHandler(vehicleSaveData);
            AddResourcesHandler(_soundsResourcesHandler);

            _shadowResourcesHandler = new VehicleActorShadowResourcesHandler(vehicleSaveData, userQualityTags);
            AddResourcesHandler(_shadowResourcesHandler);
        }

        /// <summary>
        /// References are cleared before base.Delete. Once the decals handler is null, UpdateDecals
        /// returns false.
        /// </summary>
        public override void Delete()
        {
            _hierarchyResourcesHandler = null;
            _partsResourcesHandler = null;
            _decalsResourcesHandler = null;
            _soundsResourcesHandler = null;
            _shadowResourcesHandler = null;

            base.Delete();
        }

        public override void Deactivate()
        {
        }

        public override void Activate()
        {
        }

        /// <summary>
        /// Loading must finish before TryInstantiateHierarchy is called, because it builds from the
        /// loaded assets. The created instance is discarded and only the success flag is returned.
        /// </summary>
        public async Task<bool> InstantiateHierarchy(Transform parent, int layer)
        {
            await _hierarchyResourcesHandler.LoadAllAssets();

            return _hierarchyResourcesHandler.TryInstantiateHierarchy(out _, parent, layer);
        }

        public bool UpdateDecals(VehicleActorCustomizationModule customizationModule)
        {
            // The && short-circuits, so a null handler yields false without a call.
            return _decalsResourcesHandler != null && _decalsResourcesHandler.UpdateDecals(customizationModule);
        }

        /// <summary>
        /// Only loads the shadow assets and creates nothing. The instance is built elsewhere from
        /// what this loads.
        /// </summary>
        public async Task LoadShadowInstance()
        {
            await _shadowResourcesHandler.LoadAllAssets();

        }

        public async Task LoadAudio()
        {
            await _soundsResourcesHandler.LoadAllAssets();

        }
    }
}
