/*
 * Loads and shows a single vehicle actor for photo mode, and swaps it when the user picks a model,
 * part or paint, or when a saved preset arrives. Init must run before anything else: it finds the
 * save module and the two UI modules, subscribes to their events, gets the vehicle catalog and
 * creates the actor factory. The UI managers are wired up later, when their prefabs are
 * instantiated. Every model change goes through SwitchDisplayedModel, which builds the new actor
 * asynchronously through the factory, destroys the previous one, applies saved parts and paints,
 * and parents the result under the spawn transform. Transparent mode moves the actor onto another
 * layer and swaps the shadow material's shader, and Dispose puts the original shader back.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Drasario.Common;
using Drasario.Common.Inputs;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Game.PhotoMode;
using System.Collections.Generic;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.PhotoMode
{
    using PhotoMode = Drasario.Game.PhotoMode.PhotoMode;
    public class PhotoModeVehicleLoaderModule : IPhotoModeModule
    {
        /// <summary>
        /// Template handed to the factory for every build, copied from the settings asset.
        /// </summary>
        private VehicleActor _vehiclePrefab;
        /// <summary>
        /// Shader put on the shadow's shared material while transparent mode is on.
        /// </summary>
        private Shader _transparentModeShadowShader;

        /// <summary>
        /// The only actor currently shown. It is null before the first build finishes, after a
        /// preset with an invalid vehicle id, and after Dispose.
        /// </summary>
        private VehicleActor _currentActor = null;
        /// <summary>
        /// Layer the actor had when transparent mode was last entered, restored when transparent
        /// mode is left.
        /// </summary>
        private int _vehicleLayer = 0;
        /// <summary>
        /// Shader the shadow material had before any transparent swap. It is recorded only when it
        /// differs from the transparent shader, so a restore never brings the transparent one back.
        /// </summary>
        private Shader _shadowShader;
        private Renderer _shadowActorRenderer;

        private PhotoModeUIManager _photoModeUIManager;

        private PhotoModeUIVehicleManager _photoModeUIVehicleManager;

        /// <summary>
        /// Created and initialized in Init, and every build request goes through it.
        /// </summary>
        private VehicleActorFactory _factory = null;
        /// <summary>
        /// Taken from the current actor after each build and cleared when the actor is destroyed.
        /// Part and paint switches dereference these, so they only work while an actor is shown.
        /// </summary>
        private VehicleActorPartsModule _partsModule = null;
        private VehicleActorCustomizationModule _customizationModule = null;

        /// <summary>
        /// Parent for built actors and the origin of their local pose. Init seeds it from the photo
        /// mode, and the setter or PlaceVehicle(Transform) can replace it.
        /// </summary>
        private Transform _spawnTransform = null;
        private IVehicleCatalog _vehicleCatalog = null;
        private UniqueId _defaultModelUniqueId = UniqueId.Invalid;
        private PhotoModeCustomizationUI _customizationUI;
        private PhotoModeUIModule _uiModule;
        private PhotoModeUIVehicleModule _vehicleUIModule;
        private PhotoModeVehicleSaveModule _saveModule;

        /// <summary>
        /// Only copies values out of the settings asset. No catalog or module lookups happen until
        /// Init.
        /// </summary>
        public PhotoModeVehicleLoaderModule(PhotoMode photoMode, PhotoModeVehicleLoaderModuleSettings vehicleLoaderSettings) : base(photoMode)
        {
            _vehiclePrefab = vehicleLoaderSettings.VehiclePrefab;
            _defaultModelUniqueId = vehicleLoaderSettings.DefaultModelUniqueId;
            _transparentModeShadowShader = vehicleLoaderSettings.TransparentModeShadowShader;
        }

        /// <summary>
        /// Unique id of the shown actor's model, or UniqueId.Invalid when no actor is shown.
        /// </summary>
        public UniqueId CurrentVehicleId
        {
            get
            {
                if (_currentActor == null)
                {
                    return UniqueId.Invalid;
                }
                return _currentActor.VehicleModel.UniqueId;
            }
        }

        public VehicleActor CurrentVehicleActor
        {
            get
            {
                return _currentActor;
            }
        }

        /// <summary>
        /// A new value only affects actors placed afterwards. The current actor stays where it is
        /// until PlaceVehicle is called.
        /// </summary>
        public Transform SpawnTransform
        {
            get
            {
                return _spawnTransform;
            }
            set
            {
                _spawnTransform = value;
            }
        }

        #region IPhotoModeModule Implementation
        /// <summary>
        /// The save module, UI module and vehicle UI module are dereferenced right after lookup, so
        /// all three must be registered on the photo mode before Init runs.
        /// </summary>
        public override void Init()
        {
            _photoMode.TryGetModuleOfType(out _saveModule);

            _spawnTransform = _photoMode.GameObjectSpawnTransform;

            _photoMode.TryGetModuleOfType(out _uiModule);
            _photoMode.TryGetModuleOfType(out _vehicleUIModule);

            _saveModule.PhotoModeVehiclePresetDataLoaded.AddListener(OnDataLoaded);
            _uiModule.PrefabInstantiated += OnUIManagerPrefabLoaded;
            _vehicleUIModule.PrefabInstantiated += OnUIVehicleManagerPrefabLoaded;

            _vehicleCatalog = DatabaseManager.Instance.GetCatalog<IVehicleCatalog>();

            _factory = new VehicleActorFactory();
            _factory.Initialize(1);
        }

        /// <summary>
        /// Undoes the subscriptions made in Init and in the prefab callbacks, destroys the shown
        /// actor and drops its references. The UI manager fields stay null if their prefabs never
        /// loaded, which is why those calls use the null-conditional operator.
        /// </summary>
        public override void Dispose()
        {
            if (_saveModule.PhotoModeVehiclePresetDataLoaded != null)
            {
                _saveModule.PhotoModeVehiclePresetDataLoaded.RemoveListener(OnDataLoaded);
            }

            _photoModeUIVehicleManager?.PhotoModeVehiclePickUI.ModelPicked.RemoveListener(OnVehicleModelPicked);
            _photoModeUIManager?.SwitchTransparentModeEvent.RemoveListener(OnSwitchTransparentMode);

            _uiModule.PrefabInstantiated -= OnUIManagerPrefabLoaded;
            _vehicleUIModule.PrefabInstantiated -= OnUIVehicleManagerPrefabLoaded;

            DestroyCurrentActor();
            if (_customizationUI != null)
            {
                _customizationUI.PartChosen.RemoveListener(OnPartChosen);
                _customizationUI.PaintChosen.RemoveListener(OnPaintPicked);
            }

            // sharedMaterial is the material asset shared by every renderer that uses it, so a
            // transparent shader left on it would outlive photo mode. This puts the recorded
            // original back.
            if (_shadowActorRenderer != null && _shadowActorRenderer.sharedMaterial.shader != _shadowShader)
            {
                _shadowActorRenderer.sharedMaterial.shader = _shadowShader;
            }

            _vehiclePrefab = null;
            _defaultModelUniqueId = UniqueId.Invalid;
            _currentActor = null;
            _photoModeUIManager = null;
            _customizationUI = null;
            _factory = null;
            _partsModule = null;
            _customizationModule = null;
            _spawnTransform = null;
            _vehicleCatalog = null;
            _photoMode = null;
            _uiModule = null;
            _saveModule = null;
        }
        #endregion

        #region Vehicle Management
        /// <summary>
        /// Builds the requested model and swaps it in. The old actor is destroyed only once the new
        /// one exists, so a failed build leaves the previous vehicle on screen. A null position or
        /// rotation falls back to the spawn transform's origin and the identity rotation.
        /// </summary>
        async private Task SwitchDisplayedModel(VehicleModel requestedModel, Vector3? localSpawnPos = null, Quaternion? localSpawnRot = null, List<VehiclePartSaveData> partDatas = null, List<VehiclePaintSaveData> paintDatas = null)
        {
            VehicleActorBuildRequest buildRequest = CreateBuildRequest(requestedModel);

            // The request is registered with the factory first, and its creation operation is then
            // fetched by the request's id.
            _factory.TryAddBuildRequest(buildRequest);

            if (!(_factory.CreateActorAsyncOperation(buildRequest.Id) is VehicleActorCreationAsyncOperation actorCreationAsyncOperation))
            {
                IDrasarioLogger.LogError<RacingTags.PhotoMode>(GetType().Name, "Could not create the creation operation");
                return;
            }

            actorCreationAsyncOperation.Execute();

            // Polls the operation and awaits Task.Yield between checks, so the caller's context
            // keeps running while the actor builds.
            while (!actorCreationAsyncOperation.IsDone)
            {
                await Task.Yield();
            }

            if (actorCreationAsyncOperation.VehicleActor == null)
            {
                IDrasarioLogger.LogError<RacingTags.PhotoMode>(GetType().Name, "Could not create the actor, check the factory.");
                return;
            }

            DestroyCurrentActor();

            // The cached modules are refreshed here because the part and paint lookups below
            // resolve through _currentActor and must see the new model.
            _currentActor = actorCreationAsyncOperation.VehicleActor;
            _partsModule = _currentActor.PartsModule as VehicleActorPartsModule;
            _customizationModule = _currentActor.CustomizationModule as VehicleActorCustomizationModule;

            // The shadow renderer is found by child name and taken from that object's first child.
            // If no such child exists, neither shadow field is updated.
            Transform shadowChild = _currentActor.transform.Find("ShadowBundled");
            if (shadowChild)
            {
                Transform shadowFirstChild = shadowChild.GetChild(0);
                _shadowActorRenderer = shadowFirstChild.GetComponent<Renderer>();
                // Example: if transparent mode is on when a new vehicle is built, the material
                // already carries the transparent shader, so the earlier recorded original is
                // kept.
                if (_shadowActorRenderer && _shadowActorRenderer.sharedMaterial.shader != _transparentModeShadowShader)
                {
                    _shadowShader = _shadowActorRenderer.sharedMaterial.shader;
                }
            }

            localSpawnPos ??= Vector3.zero;
            localSpawnRot ??= Quaternion.identity; // default rotation

            // Parts are awaited before paints are applied, and both happen before placement, so
            // the vehicle is placed with its final parts.
            if (partDatas != null)
            {
                List<VehiclePart> parts = GetPartsFromPartSaveDatas(partDatas);
                await SwitchVehicleParts(parts);
            }

            if (paintDatas != null)
            {
                List<VehiclePaintPalette> paints = GetPaintsFromPaintSaveDatas(paintDatas);
                SwitchVehiclePaints(paints);
            }

            // Both nullable values were given defaults above, so the casts always have a value.
            PlaceVehicle(_currentActor, (Vector3)localSpawnPos, (Quaternion)localSpawnRot);
            // Points the customization UI at the new actor if that prefab has already loaded.
            _customizationUI?.Display(_currentActor);
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the local pose relative to the new parent.
        /// The dynamics module, when there is one, is also given the spawn transform.
        /// </summary>
        private void PlaceVehicle(VehicleActor vehicle, Vector3 localSpawnPos, Quaternion localSpawnRot)
        {
            vehicle.transform.SetParent(_spawnTransform, false);
            vehicle.transform.localPosition = localSpawnPos;
            vehicle.transform.localRotation = localSpawnRot;

            vehicle.DynamicsModule?.SetTransformWithVelocity(_spawnTransform, true, false, 0.0f);
        }

        /// <summary>
        /// Moves the current actor under a new root at its local origin and makes that root the
        /// spawn transform for later builds. It requires an actor to be shown.
        /// </summary>
        public void PlaceVehicle(Transform root)
        {
            _spawnTransform = root;
            PlaceVehicle(_currentActor, Vector3.zero, Quaternion.identity);
        }

        /// <summary>
        /// Pairs the model id with a fresh UniqueId in new save data. The actor is named
        /// "PhotoModeActor", parented to the spawn transform, and built with fixed dynamics
        /// settings and invalid network parameters.
        /// </summary>
        private VehicleActorBuildRequest CreateBuildRequest(VehicleModel vehicleModel)
        {
            VehicleSaveData vehicleSaveData = new VehicleSaveData(vehicleModel.UniqueId, new UniqueId());

            VehicleActorDynamicsModule.DynamicsInitializationParameters dynamicsInitializationParameters = new VehicleActorDynamicsModule.DynamicsInitializationParameters(
                new VehicleDynamicsProfile(
                VehiclePhysicsDescription.DynamicsMode.Normal,
                false,
                true,
                true,
                false,
                true,
                null,
                null,
                collisionMassScale: 1.0f));

            IVehicleActorBuildParameters buildParameters = new VehicleActorBuildParameters(
                    _vehiclePrefab.gameObject,
                    vehicleSaveData,
                    "PhotoModeActor",
                    _spawnTransform,
                    dynamicsInitializationParameters,
                    IVehicleActorNetworkModule.NetworkInitializationParameters.INVALID,
                    null);

            return _factory.CreateBuildRequest<VehicleActorBuildRequest>(buildParameters, null);
        }

        /// <summary>
        /// The module references are cleared even when no actor exists. Unity's Destroy removes the
        /// object at the end of the frame.
        /// </summary>
        private void DestroyCurrentActor()
        {
            if (_currentActor != null)
            {
                GameObject.Destroy(_currentActor.gameObject);
                _currentActor = null;
            }

            _partsModule = null;
            _customizationModule = null;
        }

        /// <summary>
        /// Nothing happens if the catalog returns no model for the default id. Otherwise the full
        /// build is awaited at the spawn origin.
        /// </summary>
        public async Task LoadDefaultVehicle()
        {
            VehicleModel model = _vehicleCatalog.FindVehicleModel(_defaultModelUniqueId);
            if (model != null)
            {
                await SwitchDisplayedModel(model, Vector3.zero, Quaternion.identity);
            }
        }

        public void SwitchVehicle(VehicleModel model)
        {
            if (model == null)
            {
                return;
            }

            // Reuses the current actor's local pose, so the new model replaces the old one in
            // place. For example, a car turned 90 degrees about Y stays turned. The returned task
            // is discarded, so the switch finishes asynchronously.
            if (_currentActor != null)
            {
                Vector3 localSpawnPos;
                Quaternion localSpawnRot;
                var tr = _currentActor.transform;
                if (tr != null)
                {
                    localSpawnPos = tr.localPosition;
                    localSpawnRot = tr.localRotation;
                }
                else
                {
                    localSpawnPos = Vector3.zero;
                    localSpawnRot = Quaternion.identity;
                }
                _ = SwitchDisplayedModel(model, localSpawnPos, localSpawnRot);
            }
            else
            {
                _ = SwitchDisplayedModel(model, Vector3.zero, Quaternion.identity);
            }
        }

        /// <summary>
        /// Wraps the single part in a list and uses the same parts module call as
        /// SwitchVehicleParts. It needs an actor to be shown.
        /// </summary>
        async public Task SwitchVehiclePart(VehiclePart part)
        {
            await _partsModule.SwitchPartsAsync(new List<VehiclePart>() { part }, true);
        }

        async public Task SwitchVehicleParts(List<VehiclePart> parts)
        {
            await _partsModule.SwitchPartsAsync(parts, true);
        }

        private void SwitchVehiclePaint(VehiclePaintPalette paint)
        {
            _customizationModule.SwitchPaint(paint, true);
        }

        /// <summary>
        /// Null palettes are skipped. Each remaining palette gets one SwitchPaint call, in list
        /// order.
        /// </summary>
        private void SwitchVehiclePaints(List<VehiclePaintPalette> paints)
        {
            foreach (VehiclePaintPalette paint in paints)
            {
                if (paint != null)
                {
                    _customizationModule.SwitchPaint(paint, true);
                }
            }
        }

        /// <summary>
        /// Resolves each saved type id and part id against the current actor's model. It yields one
        /// entry per save entry, in the same order, with no filtering.
        /// </summary>
        private List<VehiclePart> GetPartsFromPartSaveDatas(List<VehiclePartSaveData> partSaveDatas)
        {
            List<VehiclePart> foundParts = new List<VehiclePart>();
            foreach (VehiclePartSaveData partSaveData in partSaveDatas)
            {
                VehiclePart foundPart = _currentActor.VehicleModel.GetPartDescription(partSaveData.TypeUniqueID, partSaveData.CurrentPartUniqueID);
                foundParts.Add(foundPart);
            }
            return foundParts;
        }

        /// <summary>
        /// Palettes the model can't find are dropped, so the result can be shorter than the input.
        /// </summary>
        private List<VehiclePaintPalette> GetPaintsFromPaintSaveDatas(List<VehiclePaintSaveData> paintSaveDatas)
        {
            List<VehiclePaintPalette> foundPaints = new List<VehiclePaintPalette>();
            foreach (VehiclePaintSaveData paintSaveData in paintSaveDatas)
            {
                VehiclePaintPalette findPaintPalette = _currentActor.VehicleModel.GetPaintDescription(paintSaveData.AppliedPaintUniqueID);
                if (findPaintPalette != null)
                    foundPaints.Add(findPaintPalette);
            }
            return foundPaints;
        }
        #endregion

        #region UI Callbacks
        private void OnVehicleModelPicked(VehicleModel model)
        {
            SwitchVehicle(model);
        }

        /// <summary>
        /// Called from the UI manager's transparent mode event. It needs a shown actor whose
        /// resources module exposes a hierarchy object. If any link in that chain is missing, it
        /// logs an error and leaves layers and shaders unchanged.
        /// </summary>
        private void OnSwitchTransparentMode(bool isTransparentMode, int transparentLayer)
        {
            if (_currentActor == null)
            {
                IDrasarioLogger.LogError<RacingTags.PhotoMode>(GetType().Name, "Can't switch to TransparentMode. make sure PhotoMode UI is active and not Showroom UI.");
                return;
            }
            _currentActor.TryGetFirstModule(out VehicleActorResourcesModule resourcesModule);

            if (resourcesModule == null)
            {
                IDrasarioLogger.LogError<RacingTags.PhotoMode>(GetType().Name, "No VehicleActorResourcesModule was found");
                return;
            }
            if (resourcesModule.HierarchyResourcesHandler == null)
            {
                IDrasarioLogger.LogError<RacingTags.PhotoMode>(GetType().Name, "No HierarchyResourcesHandler was found");
                return;
            }
            if (resourcesModule.HierarchyResourcesHandler.HierarchyObject == null)
            {
                IDrasarioLogger.LogError<RacingTags.PhotoMode>(GetType().Name, "No HierarchyObject was found");
                return;
            }
            GameObject hierarchyObject = resourcesModule.HierarchyResourcesHandler.HierarchyObject;

            GameObject actor = _currentActor.gameObject;
            if (isTransparentMode)
            {
                // The current layer is saved before the recursive change so that leaving
                // transparent mode can restore it.
                _vehicleLayer = actor.layer;
                actor.SetLayerRecursively(transparentLayer);

                if (_shadowActorRenderer)
                {
                    _shadowActorRenderer.sharedMaterial.shader = _transparentModeShadowShader;
                }
            }
            else
            {
                actor.SetLayerRecursively(_vehicleLayer);

                // Restoring needs a recorded original shader. Without one, the shadow keeps its
                // current shader.
                if (_shadowActorRenderer && _shadowShader)
                {
                    _shadowActorRenderer.sharedMaterial.shader = _shadowShader;
                }
            }
        }

        /// <summary>
        /// Stores the UI manager and listens for its transparent mode toggle.
        /// </summary>
        private void OnUIManagerPrefabLoaded(PhotoModeUIManager uiManager)
        {
            _photoModeUIManager = uiManager;
            _photoModeUIManager.SwitchTransparentModeEvent.AddListener(OnSwitchTransparentMode);
        }

        /// <summary>
        /// Stores the vehicle UI manager and its customization panel, then subscribes to model,
        /// part and paint selections. Those handlers drive SwitchVehicle and the actor's parts and
        /// customization modules.
        /// </summary>
        private void OnUIVehicleManagerPrefabLoaded(PhotoModeUIVehicleManager uiVehicleManager)
        {
            _photoModeUIVehicleManager = uiVehicleManager;
            _customizationUI = _photoModeUIVehicleManager.PhotoModeCustomizationUI;

            _photoModeUIVehicleManager.PhotoModeVehiclePickUI.ModelPicked.AddListener(OnVehicleModelPicked);
            _customizationUI.PartChosen.AddListener(OnPartChosen);
            _customizationUI.PaintChosen.AddListener(OnPaintPicked);
        }

        /// <summary>
        /// Applies a loaded preset. A null preset is ignored, and an invalid vehicle id clears the
        /// display. Otherwise the model is looked up and rebuilt with the preset's pose, parts and
        /// paints.
        /// </summary>
        private void OnDataLoaded(PhotoModeVehiclePresetData data)
        {
            if (data == null)
            {
                return;
            }

            if (data.VehicleID == UniqueId.Invalid)
            {
                DestroyCurrentActor();
                return;
            }

            // load vehicle, parts and paints
            UniqueId vehicleModelID = data.VehicleID;
            VehicleModel vehicleModel = _vehicleCatalog.FindVehicleModel(vehicleModelID);

            Vector3 spawnPos = data.VehiclePosition;
            // The stored rotation is in Euler degrees, so (0, 90, 0) becomes a quarter turn about
            // the Y axis.
            Quaternion spawnRot = Quaternion.Euler(data.VehicleRotation);

            List<VehiclePartSaveData> parts = data.Parts;
            List<VehiclePaintSaveData> paints = data.Paints;

            _ = SwitchDisplayedModel(vehicleModel, spawnPos, spawnRot, parts, paints);
        }

        /// <summary>
        /// The part switch runs asynchronously, and this handler returns before it completes.
        /// </summary>
        private void OnPartChosen(VehiclePart part)
        {
            SwitchVehiclePart(part);
        }

        /// <summary>
        /// Applies the picked paint straight to the customization module. It needs a shown actor,
        /// because that module is taken from the actor.
        /// </summary>
        private void OnPaintPicked(VehiclePaintPalette paint)
        {
            _customizationModule.SwitchPaint(paint, true);
        }
        #endregion
    }
}
