/*
 * Builds a vehicle actor for one build request, either by reusing a deactivated actor that the
 * parent factory offers or by instantiating the prefab from the build parameters. Both paths
 * return an async operation that runs the remaining preparation. On the fresh path,
 * CreateActorInstance synchronously instantiates the prefab, places it, creates the resources
 * module and the actor modules, and preloads save data. PrepareActorInstance then awaits the
 * hierarchy, parts rendering and dynamics setup, and moves the creation step forward at each
 * stage. Step and completion events deduplicate their subscribers, and async completion handlers
 * are awaited before the synchronous ones run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game.Actor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using static Drasario.Racing.RacingTags;
using Drasario.Racing.Vehicle.Save;
using Drasario.Vehicle;
using UnityEngine;
using Logger = Drasario.Common.Logger;
using Object = UnityEngine.Object;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorBuildRequest : IVehicleActorBuildRequest
    {
        /// <summary>
        /// Requires BuildParameters to be a VehicleActorBuildParameters; for any other type the
        /// as-cast yields null and reading Name throws.
        /// </summary>
        public string GameObjectName 
            => (BuildParameters as VehicleActorBuildParameters).Name;
        
        /// <summary>
        /// Each request produces its own builder, bound to the factory that asked for it.
        /// </summary>
        public override IVehicleActorBuilder CreateVehicleActorBuilder(IVehicleActorFactory parentFactory) 
            => new VehicleActorBuilder(this, parentFactory);
    }

    public class VehicleActorBuilder : IVehicleActorBuilder
    {
        /// <summary>
        /// Stages are declared in the order the fresh path reaches them, so CurrentCreationStep
        /// reports 0 to 4. The reuse path jumps from BeforeCreation straight to Complete.
        /// </summary>
        public enum ActorCreationStep
        {
            BeforeCreation,
            HierarchyInstantiated,
            PartsAggregated,
            DynamicsInitialized,
            Complete
        }

        
        private VehicleActorResourcesModule _resourcesModule;
        private VehicleActor _vehicleActorInstance;
        private VehicleActor _vehicleActorPrefab;
        private Transform _bundleRoot;

        /// <summary>
        /// Starts at BeforeCreation, the enum default, and only SetCreationStep changes it.
        /// </summary>
        private ActorCreationStep _currentCreationStep;
        
        /// <summary>
        /// Filled by OnAllPartsGraphicsInstantiated during parts rendering, then copied into the
        /// dynamics initialization parameters; stays false if that callback never fires or the
        /// computation fails.
        /// </summary>
        private bool _localBoundsInitialized;
        private Bounds _localBounds;
        
        public string GameObjectName => (BuildRequest as VehicleActorBuildRequest).GameObjectName;
        public VehicleActor VehicleActorInstance => _vehicleActorInstance;
        public VehicleActor VehicleActorPrefab => _vehicleActorPrefab;
        public Transform BundleRoot => _bundleRoot;
        
        public override bool IsCreationComplete => _currentCreationStep == ActorCreationStep.Complete;

        public override int CurrentCreationStep => (int) _currentCreationStep;

        /// <summary>
        /// Reads through _resourcesModule, so it needs TryCreateResourcesModule to have run; before
        /// that the module is null.
        /// </summary>
        public override bool IsHierarchyCreated 
            => _resourcesModule.HierarchyResourcesHandler.HierarchyObject != null;
        public override GameObject HierarchyObject 
            => _resourcesModule.HierarchyResourcesHandler.HierarchyObject;


        private Action<IVehicleActor> _creationCompletedEvent;
        public override event Action<IVehicleActor> CreationCompletedEvent
        {
            // Removing first means a handler added twice is stored once. A handler added after
            // completion is called at once with the actor, so late subscribers do not miss the
            // event.
            add
            {
                _creationCompletedEvent -= value;
                _creationCompletedEvent += value;
                if (_currentCreationStep == ActorCreationStep.Complete)
                {
                    value(_vehicleActorInstance);
                }
            }
            remove => _creationCompletedEvent -= value;
        }
        
        private Func<IVehicleActor, Task> _creationCompletedAsyncEvent;
        /// <summary>
        /// Unlike CreationCompletedEvent, a handler added after completion is not replayed.
        /// </summary>
        public override event Func<IVehicleActor, Task> CreationCompletedAsync
        {
            add
            {
                _creationCompletedAsyncEvent -= value;
                _creationCompletedAsyncEvent += value;
            }
            remove => _creationCompletedAsyncEvent -= value;
        }

        private Action<IVehicleActor, int> _creationStepChangedEvent;
        public override event Action<IVehicleActor, int> CreationStepChangedEvent
        {
            add
            {
                _creationStepChangedEvent -= value;
                _creationStepChangedEvent += value;
            }
            remove => _creationStepChangedEvent -= value;
        }

        /// <summary>
        /// Resolves the prefab's VehicleActor early so PreloadResources can read save data from it
        /// before any instance exists; a missing parameters object or prefab leaves it null.
        /// </summary>
        public VehicleActorBuilder(IVehicleActorBuildRequest buildRequest, IVehicleActorFactory parentFactory) 
            : base(buildRequest, parentFactory)
        {
            var buildParameters = BuildRequest.BuildParameters as VehicleActorBuildParameters;
            _vehicleActorPrefab = buildParameters?.Prefab?.GetComponent<VehicleActor>();
        }

        /// <summary>
        /// Deletes the owned resources module and clears every handler list so no step or
        /// completion callback reaches old subscribers. The instantiated GameObject itself is not
        /// destroyed here.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
            
            if (_resourcesModule != null)
            {
                _resourcesModule.Delete();
                _resourcesModule = null;
            }

            _vehicleActorPrefab = null;
            _vehicleActorInstance = null;
            _bundleRoot = null;
            _creationCompletedEvent = null;
            _creationCompletedAsyncEvent = null;
            _creationStepChangedEvent = null;
        }

        /// <summary>
        /// Reuse is tried first; either path may return null, which signals that no actor could be
        /// provided.
        /// </summary>
        public override IAsyncOperation CreateInstanceAsyncOperation()
        {
            var buildParameters = BuildRequest.BuildParameters as VehicleActorBuildParameters;

            if (TryFindCompatibleDeactivatedVehicleActor(buildParameters, ParentFactory, out VehicleActor compatibleDeactivatedActor))
            {
                return ReuseDeactivatedVehicleAsyncOperation(buildParameters, compatibleDeactivatedActor, ParentFactory);
            }

            return CreateActorInstanceAsyncOperation(buildParameters);
        }
        
        private IAsyncOperation CreateActorInstanceAsyncOperation(VehicleActorBuildParameters buildParameters)
        {
            // The synchronous part runs before any operation exists, so a failure surfaces as a
            // null return rather than as an operation error.
            if (!CreateActorInstance(buildParameters))
            {
                Logger.LogError(GetType().Name, "Failed to create the instance");
                return null;
            }

            // The preparation task is wrapped as a coroutine, so the operation is done when
            // PrepareActorInstance's task finishes.
            return new VehicleActorCreationAsyncOperation(_vehicleActorInstance,
                PrepareActorInstance(buildParameters).AsCoroutine(), "Create Vehicle Actor");
        }

        private bool CreateActorInstance(VehicleActorBuildParameters buildParameters)
        {
            // The clone is parented first; position and rotation are then set in world space from
            // the spawn values.
            var vehicleActorGameObject = Object.Instantiate(buildParameters.Prefab, buildParameters.ParentTransform);

            var t = vehicleActorGameObject.transform;
            t.position = buildParameters.SpawnPosition;
            t.rotation = Quaternion.Euler(buildParameters.SpawnEulerAngles);
            vehicleActorGameObject.name = buildParameters.Name;

            // A prefab without a VehicleActor component still works because one is added to the
            // clone.
            _vehicleActorInstance = vehicleActorGameObject.GetComponent<VehicleActor>();
            if (_vehicleActorInstance == null)
            {
                _vehicleActorInstance = vehicleActorGameObject.AddComponent<VehicleActor>();
            }
            
            // Must run before Initialize and CreateActorModules, which add _resourcesModule to the
            // actor. A module made earlier by PreloadResources is kept.
            TryCreateResourcesModule();
            
            _vehicleActorInstance.Initialize(BuildRequest.Id);
            buildParameters.FireVehicleActorPrefabInstantiatedEvent(_vehicleActorInstance);
            
            // Without a child named Bundle, the actor's own transform serves as the bundle root.
            if (!TryGetBundleRoot(out _bundleRoot))
            {
                _bundleRoot = _vehicleActorInstance.transform;
            }
            
            _vehicleActorInstance.OnBeforeModulesCreated(16);

            CreateActorModules(buildParameters);
            
            // On preload failure the GameObject is destroyed and false makes
            // CreateActorInstanceAsyncOperation return null.
            if (!_vehicleActorInstance.PreloadInitialize(buildParameters.VehicleSaveData))
            {
                Object.Destroy(_vehicleActorInstance.gameObject);
                return false;
            }

            return true;
        }
        

        /// <summary>
        /// Runs the staged preparation: hierarchy, then shadow and audio loads started in the
        /// background, parts rendering, dynamics with network and racing line, and finally
        /// statistics. All background tasks are awaited before Complete is raised.
        /// </summary>
        private async Task PrepareActorInstance(VehicleActorBuildParameters buildParameters)
        {
            var requiredTasks = new List<Task>();
            // The bundle root's layer is read once and passed to both the hierarchy and the shadow
            // so they share it.
            var bundleRootLayer = _bundleRoot.gameObject.layer;

            
            // On failure the method returns normally, so the wrapping operation finishes while the
            // step stays BeforeCreation and no completion event is raised.
            if (!await _resourcesModule.InstantiateHierarchy(_bundleRoot, bundleRootLayer))
            {
                IDrasarioLogger.LogError<RacingTags.Vehicle>($"InstantiateHierarchy failed, there is no point in continuing actor instanciation. Build Parameters : {buildParameters.ToString()}.");
                return;
            }
            
            await SetCreationStep(ActorCreationStep.HierarchyInstantiated);

            
            
            var renderingModule = _vehicleActorInstance.RenderingModule as VehicleActorRenderingModule;
            if (renderingModule != null)
            {
                // The continuation has no state filter, so it runs whether the load succeeded or
                // failed. ExecuteSynchronously runs it on the thread that completes the load.
                var shadowTask = _resourcesModule.LoadShadowInstance()
                    .ContinueWith(task => { renderingModule.TryCreateShadow(_resourcesModule.ShadowResourcesHandler, _vehicleActorInstance.transform, bundleRootLayer); }, TaskContinuationOptions.ExecuteSynchronously);
                    
                requiredTasks.Add(shadowTask);
            }
            
            // Audio loads alongside parts rendering and dynamics; it is only awaited at the
            // WhenAll below.
            var loadAudioTask = _resourcesModule.LoadAudio();
            requiredTasks.Add(loadAudioTask);
                

            // Reset before subscribing, so only a bounds result from this build's rendering
            // reaches the dynamics parameters.
            _localBoundsInitialized = false;
            
            // Subscribed before UpdatePartsRendering so the callback raised during rendering
            // computes the body bounds. It is unsubscribed only after dynamics have consumed them.
            renderingModule.AllPartsGraphicsInstantiated += OnAllPartsGraphicsInstantiated;
            await renderingModule.UpdatePartsRendering(_resourcesModule, buildParameters.DestroyMergedMeshes);
            await SetCreationStep(ActorCreationStep.PartsAggregated);
            
            
            if (_vehicleActorInstance.DynamicsModule != null)
            {
                // DynamicsModule exists only when DynamicsInitializationParameters was set, so
                // this as-cast normally has an object to fill.
                var dynamicsInitializationParameters = buildParameters.DynamicsInitializationParameters as VehicleActorDynamicsModule.DynamicsInitializationParameters;
                dynamicsInitializationParameters.LocalBoundsInitialized = _localBoundsInitialized;
                dynamicsInitializationParameters.LocalBounds = _localBounds;
                
                // The dynamics coroutine runs as an operation that is polled with Task.Yield until
                // IsDone, keeping this method asynchronous without blocking.
                var dynamicsOp = new IAsyncOperation(_vehicleActorInstance.DynamicsModule.InitializeDynamicsComponentCoroutine(_vehicleActorInstance, dynamicsInitializationParameters), "dyn");
                dynamicsOp.Execute();
                while (!dynamicsOp.IsDone)
                {
                    await Task.Yield();
                }
                
                // Network and racing line modules both take the Dynamics component, so they can
                // only be initialized after the dynamics coroutine has finished.
                if (_vehicleActorInstance.NetworkModule != null)
                {
                    _vehicleActorInstance.NetworkModule.Initialize(buildParameters.NetworkInitializationParameters, _vehicleActorInstance.DynamicsModule.Dynamics);
                }
                
                if (_vehicleActorInstance.RacingLineModule != null)
                {
                    _vehicleActorInstance.RacingLineModule.Initialize(_vehicleActorInstance.DynamicsModule.Dynamics);
                }
            }
            
            renderingModule.AllPartsGraphicsInstantiated -= OnAllPartsGraphicsInstantiated;

            await SetCreationStep(ActorCreationStep.DynamicsInitialized);
            
            // WhenAll waits for the shadow, audio and statistics tasks; if any of them faulted,
            // the await rethrows and Complete is never set.
            requiredTasks.Add(_vehicleActorInstance.InitializeStatistics());
            await Task.WhenAll(requiredTasks);
            
            
            // Settings are refreshed and the actor is initialized with the build parameters before
            // Complete, so completion handlers see a fully set-up actor.
            _vehicleActorInstance.CharacteristicsModule.UpdateDynamicSettings();
            _vehicleActorInstance.DynamicsModule?.Dynamics?.UpdateCurDynamicSetting();
            _vehicleActorInstance.Initialize(buildParameters);
            
            await SetCreationStep(ActorCreationStep.Complete);
        }

        /// <summary>
        /// Computes body bounds in the dynamics object's local frame by moving it to the origin
        /// with identity rotation, measuring, and then restoring it. For example, an actor spawned
        /// at (10,0,5) with a 90 degree yaw is measured at (0,0,0) and put back afterwards.
        /// </summary>
        private void OnAllPartsGraphicsInstantiated()
        {
            if (_vehicleActorInstance.DynamicsModule != null)
            {
                var dynamicsTransform = _vehicleActorInstance.DynamicsModule.Dynamics.transform;
                var workingPosition = dynamicsTransform.position;
                var workingRotation = dynamicsTransform.rotation;
                // Force Zero Position and Rotation to facilitate computation
                dynamicsTransform.position = Vector3.zero;
                dynamicsTransform.rotation = Quaternion.identity;
                _localBoundsInitialized =
                    BaseCollider.TryComputeBodyLocalBounds(dynamicsTransform, BaseCollider.BodyMeshRendererNames,
                        BaseCollider.BodyMeshRendererNamesToExclude, out _localBounds);
                dynamicsTransform.position = workingPosition;
                dynamicsTransform.rotation = workingRotation;
            }
        }
        
        /// <summary>
        /// Searches the whole hierarchy under the actor, not only its direct children.
        /// </summary>
        private bool TryGetBundleRoot(out Transform bundleRoot)
        {
            bundleRoot = _vehicleActorInstance.transform.FindChildRecursively("Bundle", false);
            return bundleRoot != null;
        }
        
        /// <summary>
        /// Makes this builder the Builder of the instance, or of the prefab when no instance exists
        /// yet, and reads save data and quality tags from it. Returns true only when a new
        /// resources module was created.
        /// </summary>
        private bool TryCreateResourcesModule()
        {
            IBuilderAccessor builderAccessor = _vehicleActorInstance;
            if (_vehicleActorInstance == null)
            {
                _vehicleActorPrefab.Builder = this;
                builderAccessor = _vehicleActorPrefab;
            }
            else
            {
                _vehicleActorInstance.Builder = this;
            }
            
            if (_resourcesModule == null)
            {
                _resourcesModule = new VehicleActorResourcesModule(builderAccessor.GetBuilderVehicleSaveData(), 
                    builderAccessor.GetBuilderUserQualityTags());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters: QualityModule must exist before its VFX and SFX flags decide whether the
        /// FX and sound modules are made. Subclasses can replace the data and customization modules
        /// through the virtual factories below.
        /// </summary>
        protected virtual void CreateActorModules(VehicleActorBuildParameters buildParameters)
        {
            _vehicleActorInstance.Builder = this;
            _vehicleActorInstance.AddModule(_resourcesModule);
            
            
            // Rendering / Instanciation Modules
            _vehicleActorInstance.QualityModule = new VehicleActorQualityModule(_vehicleActorInstance);
            _vehicleActorInstance.RenderingModule = new VehicleActorRenderingModule(_vehicleActorInstance);
            _vehicleActorInstance.PartsModule = new VehicleActorPartsModule(_vehicleActorInstance);
            _vehicleActorInstance.CustomizationModule = InstantiateVehicleActorCustomizationModule(_vehicleActorInstance);
            // A null buildParameters also gets a dynamics module; otherwise the module exists only
            // when dynamics parameters were supplied.
            if (buildParameters == null || buildParameters.DynamicsInitializationParameters != null)
            {
                _vehicleActorInstance.DynamicsModule = new VehicleActorDynamicsModule(_vehicleActorInstance);
            }
            
            if (_vehicleActorInstance.QualityModule.VFXQuality.EnableVFX)
            {
                _vehicleActorInstance.FxModule = new VehicleActorFxModule(_vehicleActorInstance);
            }
            if (_vehicleActorInstance.QualityModule.SFXQuality.EnableSFX)
            {
                _vehicleActorInstance.SoundModule = new VehicleActorSoundsModule(_vehicleActorInstance);
            }
            
            

            if (_vehicleActorInstance.ActivateCameraEffects)
            {
                _vehicleActorInstance.CameraEffectsModule = new VehicleActorCameraEffectsModule(_vehicleActorInstance);
            }
            if (_vehicleActorInstance.ActivateGhostEffect)
            {
                _vehicleActorInstance.GhostModule = new VehicleActorGhostModule(_vehicleActorInstance);
            }
            
            
            // Data Modules
            _vehicleActorInstance.CharacteristicsModule = new VehicleActorCharacteristicsModule(_vehicleActorInstance);
            _vehicleActorInstance.StatisticsModule = new VehicleActorStatisticsModule(_vehicleActorInstance);
            _vehicleActorInstance.DataModule = InstantiateVehicleActorDataModule(buildParameters);
            
            // Reads the current game mode from the scene singleton; a null mode skips both the
            // race module and the racing line module.
            var gameMode = global::BaseSceneSingleton<GameModeManager, global::SingletonNotAutoCreatable>.Instance.CurrentGameMode;
            
            if (gameMode is RaceMode)
            {
                _vehicleActorInstance.RaceModule = new VehicleActorRaceModule(_vehicleActorInstance, buildParameters.UseFrontPosition);
            }
            
            if (buildParameters.VehicleInputControllerActorModuleParameters != null)
            {
                _vehicleActorInstance.VehicleInputControllerActorModule = new VehicleInputControllerActorModule();
            }

            if (buildParameters.NetworkInitializationParameters.Enabled)
            {
                _vehicleActorInstance.NetworkModule = new VehicleActorNetworkModule();
            }
            
            _vehicleActorInstance.UIDataModule = new VehicleActorUIDataModule();
            
            if (gameMode != null)
            {
                _vehicleActorInstance.RacingLineModule = new VehicleRacingLineActorModule(gameMode, _vehicleActorInstance);
            }
        }

        protected virtual IVehicleActorDataModule InstantiateVehicleActorDataModule(VehicleActorBuildParameters buildParameters)
            => new VehicleActorDataModule(_vehicleActorInstance);

        protected virtual VehicleActorCustomizationModule InstantiateVehicleActorCustomizationModule(
            VehicleActor vehicleActorInstance) 
            => new VehicleActorCustomizationModule(vehicleActorInstance);

        /// <summary>
        /// Setting the current step again is a no-op, so no step is reported twice. On Complete,
        /// every async handler is started before any is awaited; the synchronous completion event
        /// fires only after all of them finish, and not at all if one throws.
        /// </summary>
        private async Task SetCreationStep(ActorCreationStep actorCreationStep)
        {
            if (actorCreationStep == _currentCreationStep)
            {
                return;
            }

            _currentCreationStep = actorCreationStep;
            _creationStepChangedEvent?.Invoke(_vehicleActorInstance, (int) _currentCreationStep);
            
            if (_currentCreationStep != ActorCreationStep.Complete)
            {
                return;
            }

            if (_creationCompletedAsyncEvent != null)
            {
                // The invocation list is needed because invoking a multicast Func directly returns
                // only the last delegate's Task.
                var delegates = _creationCompletedAsyncEvent.GetInvocationList();
                var tasks = new Task[delegates.Length];
                for (int idx = 0; idx < delegates.Length; idx++)
                {
                    tasks[idx] = ((Func<IVehicleActor, Task>)delegates[idx]).Invoke(_vehicleActorInstance);
                }

                await Task.WhenAll(tasks);
            }
                
            _creationCompletedEvent?.Invoke(_vehicleActorInstance);
        }
        
        /// <summary>
        /// Returns false when no resources module or hierarchy handler exists yet, so the caller
        /// knows the subscription was not made.
        /// </summary>
        public bool RegisterToHierarchyObjectInstantiatedEvent(Action action)
        {
            if (_resourcesModule == null || _resourcesModule.HierarchyResourcesHandler == null)
            {
                return false;
            }

            _resourcesModule.HierarchyResourcesHandler.HierarchyObjectInstantiatedEvent += action;
            return true;
        }
        
        public bool UnRegisterToHierarchyObjectInstantiatedEvent(Action action)
        {
            if (_resourcesModule == null || _resourcesModule.HierarchyResourcesHandler == null)
            {
                return false;
            }

            _resourcesModule.HierarchyResourcesHandler.HierarchyObjectInstantiatedEvent -= action;
            return true;
        }

        /// <summary>
        /// May run before CreateInstanceAsyncOperation; the module created here from prefab data is
        /// then reused by CreateActorInstance.
        /// </summary>
        public override void PreloadResources()
        {
            TryCreateResourcesModule();
            _resourcesModule.PreloadResources();
        }
        
        /// <summary>
        /// Returns the first deactivated actor, in the factory's index order, that the reusability
        /// policy accepts. A null policy disables reuse.
        /// </summary>
        private bool TryFindCompatibleDeactivatedVehicleActor(VehicleActorBuildParameters buildParameters, IVehicleActorFactory factory, out VehicleActor compatibleDeactivatedActor)
        {
            var reusabilityPolicy = BuildRequest.ReusabilityPolicy;
            if (reusabilityPolicy == null)
            {
                compatibleDeactivatedActor = null;
                return false;
            }

            var deactivatedCount = factory.AvailableDeactivatedVehicleActorsCount;
            for (int i = 0; i < deactivatedCount; i++)
            {
                // The as-cast passes null to the policy for entries that are not VehicleActor.
                var deactivatedActor = factory.GetAvailableVehicleActorByIndex(i) as VehicleActor;
                if (!reusabilityPolicy.CanReuseDeactivatedActor(buildParameters, deactivatedActor))
                {
                    continue;
                }

                compatibleDeactivatedActor = deactivatedActor;
                return true;
            }

            compatibleDeactivatedActor = null;
            return false;
        }

        private IAsyncOperation ReuseDeactivatedVehicleAsyncOperation(
            VehicleActorBuildParameters buildParameters,
            VehicleActor actor,
            IVehicleActorFactory factory)
        {
            // The factory must hand over the actor; if it refuses, a null operation is returned as
            // on a failed fresh creation.
            if (!factory.UseAvailableDeactivatedVehicleActor(actor))
            {
                Logger.LogError(GetType().Name,
                    "Can't reuse the actor : " + actor.name);
                return null;
            }

            // Activation and a dynamics reset happen before repositioning, so the actor starts
            // from the new spawn pose with cleared dynamics.
            actor.Activate();
            actor.DynamicsModule?.Reset();

            _vehicleActorInstance = actor;

            var t = _vehicleActorInstance.transform;
            t.position = buildParameters.SpawnPosition;
            t.rotation = Quaternion.Euler(buildParameters.SpawnEulerAngles);

            // The reuse path skips module creation and the staged preparation; its coroutine only
            // raises the Complete step and the completion events.
            _vehicleActorInstance.Initialize(BuildRequest.Id);

            // Resolved again on the reused actor with the same fallback as the fresh path.
            if (!TryGetBundleRoot(out _bundleRoot))
            {
                _bundleRoot = _vehicleActorInstance.transform;
            }

            ReuseActorModules();

            return new VehicleActorCreationAsyncOperation(
                _vehicleActorInstance,
                PrepareReusedActorInstanceCoroutine(buildParameters),
                "Reuse Vehicle Actor");
        }

        private void ReuseActorModules()
        {
        }

        /// <summary>
        /// Polls the completion task once per frame; because a new builder starts at
        /// BeforeCreation, setting Complete always raises the completion events here.
        /// </summary>
        private IEnumerator PrepareReusedActorInstanceCoroutine(VehicleActorBuildParameters buildParameters)
        {
            _vehicleActorInstance.Initialize(buildParameters);
            var completeTask = SetCreationStep(ActorCreationStep.Complete);
            while (!completeTask.IsCompleted)
            {
                yield return null;
            }
        }

    }


    /// <summary>
    /// Ties the built actor to the operation that prepares it, so callers can read the actor once
    /// the operation ends.
    /// </summary>
    public class VehicleActorCreationAsyncOperation : IAsyncOperation
    {
        private VehicleActor _vehicleActor;
        public VehicleActor VehicleActor => _vehicleActor;

        /// <summary>
        /// Done, neither aborted nor failed, and holding the built actor.
        /// </summary>
        public bool IsSuccessFull => IsDone && !IsAborted && Error == null && _vehicleActor != null;
        
        /// <summary>
        /// The actor is stored at construction and is already set before the preparation coroutine
        /// runs.
        /// </summary>
        public VehicleActorCreationAsyncOperation(VehicleActor vehicleActor, IEnumerator enumerator, string name) : base(enumerator, name)
        {
            _vehicleActor = vehicleActor;
        }
    }
}
