/*
 * Builds one traffic vehicle actor from a build request, either by reusing a deactivated actor
 * held by the parent factory or by instantiating the prefab and preparing it asynchronously. The
 * synchronous phase instantiates the GameObject, ensures a TrafficActor component, and creates the
 * resources module and the actor's modules. The asynchronous phase loads the hierarchy, parts,
 * shadow, audio, dynamics and wheels. Progress moves through ActorCreationStep values, and each
 * change raises the step event; reaching Complete first awaits the async completion handlers, then
 * raises the sync completion event. The resources module is state shared across phases:
 * PreloadResources may create it from the prefab, and instance creation then reuses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Dynamics;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.DynamicsContext;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3.Actor
{
    public class TrafficActorBuilder : IActorBuilder, IDeletable
    {
        /// <summary>
        /// Steps only advance forward, in the order PrepareActorInstance sets them.
        /// CurrentCreationStep exposes them as ints, so BeforeCreation is 0 and Complete is 4, and
        /// step-change listeners receive those values.
        /// </summary>
        public enum ActorCreationStep
        {
            BeforeCreation,
            HierarchyInstantiated,
            PartsAggregated,
            DynamicsInitialized,
            Complete
        }

        private TrafficActorBuilderRequest _buildRequest;
        public TrafficActorBuilderRequest BuildRequest => _buildRequest;

        private TrafficActorFactory _parentFactory;
        public TrafficActorFactory ParentFactory => _parentFactory;

        public string GameObjectName => BuildRequest.GameObjectName;
        
        //--RESOURCES MODULE--
        private VehicleActorResourcesModule _resourcesModule;
        
        //--Actor--
        private TrafficActor _trafficActorInstance;
        public TrafficActor TrafficActorInstance => _trafficActorInstance;
        

        private TrafficActor _trafficActorPrefab;
        public TrafficActor TrafficActorPrefab => _trafficActorPrefab;
        

        private Transform _bundleRoot;
        public Transform BundleRoot => _bundleRoot;

        /// <summary>
        /// Starts at BeforeCreation, the enum default, and stays there if hierarchy instantiation
        /// fails, so the completion events never fire in that case.
        /// </summary>
        private ActorCreationStep _currentCreationStep;
        public bool IsCreationComplete => _currentCreationStep == ActorCreationStep.Complete;
        public int CurrentCreationStep => (int)_currentCreationStep;
        /// <summary>
        /// Both read through the resources module, so they require it to exist already, created by
        /// PreloadResources or by instance creation.
        /// </summary>
        public bool IsHierarchyCreated => _resourcesModule.HierarchyResourcesHandler.HierarchyObject != null;
        public GameObject HierarchyObject => _resourcesModule.HierarchyResourcesHandler.HierarchyObject;

        /// <summary>
        /// Removing before adding keeps a handler from being registered twice. A handler added
        /// after creation has already completed is invoked at once with the instance, so late
        /// subscribers do not miss completion; the async and step events below have no such replay.
        /// </summary>
        public event Action<TrafficActor> CreationCompletedEvent
        {
            add
            {
                _creationCompletedEvent -= value;
                _creationCompletedEvent += value;
                
                if (_currentCreationStep == ActorCreationStep.Complete)
                {
                    value.Invoke(_trafficActorInstance);
                }
            }
            remove
            {
                _creationCompletedEvent -= value;
            }
        }

        /// <summary>
        /// Filled by OnAllPartsGraphicsInstantiated during parts rendering and copied into the
        /// dynamics initialization parameters; the flag records whether body bounds could be
        /// computed.
        /// </summary>
        private bool _localBoundsInitialized;
        private Bounds _localBounds;
        
        private Action<TrafficActor> _creationCompletedEvent;
        private Func<TrafficActor, Task> _creationCompletedAsyncEvent;
        private Action<TrafficActor, int> _creationStepChangedEvent;

        public event Func<TrafficActor, Task> CreationCompletedAsync
        {
            add { _creationCompletedAsyncEvent -= value; _creationCompletedAsyncEvent += value; }
            remove { _creationCompletedAsyncEvent -= value; }
        }

        public event Action<TrafficActor, int> CreationStepChangedEvent
        {
            add { _creationStepChangedEvent -= value; _creationStepChangedEvent += value; }
            remove { _creationStepChangedEvent -= value; }
        }

        /// <summary>
        /// The prefab's TrafficActor is looked up here so that TryCreateResourcesModule can use it
        /// before any instance exists, for example when PreloadResources runs first. Null
        /// parameters or a null prefab leave it null.
        /// </summary>
        public TrafficActorBuilder(TrafficActorBuilderRequest buildRequest, TrafficActorFactory parentFactory)
        {
            _buildRequest = buildRequest;
            _parentFactory = parentFactory;
         
            TrafficActorBuildParameters vehicleActorBuildParameters = BuildRequest.BuildParameters as TrafficActorBuildParameters;
            _trafficActorPrefab = vehicleActorBuildParameters?.Prefab?.GetComponent<TrafficActor>();
        }

        /// <summary>
        /// Releases the resources module and drops all references and subscribers; the instantiated
        /// GameObject itself is not destroyed here.
        /// </summary>
        public void Delete()
        {
            if (_resourcesModule != null)
            {
                _resourcesModule.Delete();
                _resourcesModule = null;
            }

            _trafficActorPrefab = null;
            _trafficActorInstance = null;
            _bundleRoot = null;

            _creationCompletedEvent = null;
            _creationCompletedAsyncEvent = null;
            _creationStepChangedEvent = null;
        }

        /// <summary>
        /// Tries the reuse path first and falls back to instantiating a fresh actor; either way the
        /// caller receives the operation to execute, or null.
        /// </summary>
        public IAsyncOperation CreateInstanceAsyncOperation()
        {
            TrafficActorBuildParameters vehicleActorBuildParameters = BuildRequest.BuildParameters as TrafficActorBuildParameters;

            // can we reuse an existing deactivated vehicle actor ?
            if (TryFindCompatibleDeactivatedVehicleActor(vehicleActorBuildParameters, ParentFactory,
                out TrafficActor compatibleDeactivatedVehicleActor))
            {
                return ReuseDeactivatedVehicleAsyncOperation(vehicleActorBuildParameters,
                    compatibleDeactivatedVehicleActor, ParentFactory);
            }

            return CreateActorInstanceAsyncOperation(vehicleActorBuildParameters);
        }

        /// <param name="action">Callback when the hierarchy's async instantiation is complete</param>
        /// <returns>True if the callback listener was registered</returns>
        public bool RegisterToHierarchyObjectInstantiatedEvent(Action action)
        {
            // The resources module exists only after PreloadResources or instance creation has
            // run; before that this returns false and nothing is registered.
            if (_resourcesModule == null || _resourcesModule.HierarchyResourcesHandler == null)
            {
                return false;
            }

            _resourcesModule.HierarchyResourcesHandler.HierarchyObjectInstantiatedEvent += action;
            return true;
        }

        /// <param name="action">Callback when the hierarchy's async instantiation is complete</param>
        /// <returns>True if the callback listener was removed</returns>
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
        /// When no instance exists yet, the module is built from the prefab, so resources can load
        /// ahead of instantiation; the later instance build keeps this same module.
        /// </summary>
        public void PreloadResources()
        {
            TryCreateResourcesModule();
            _resourcesModule.PreloadResources();
        }

        /// <summary>
        /// Returns null when the synchronous creation fails.
        /// </summary>
        private IAsyncOperation CreateActorInstanceAsyncOperation(TrafficActorBuildParameters buildParameters)
        {
            // Calling PrepareActorInstance starts the async method right away, running until its
            // first incomplete await, so the hierarchy load begins before the returned operation
            // is executed.
            if (!CreateActorInstance(buildParameters))
            {
                Logger.LogError(GetType().Name, "Failed to create the instance");
                return null;
            }

            //Launch the asynchronous process
            return new TrafficActorCreationAsyncOperation(_trafficActorInstance, PrepareActorInstance(buildParameters).AsCoroutine(), "Create Vehicle Actor");
        }

        private bool CreateActorInstance(TrafficActorBuildParameters buildParameters)
        {
            GameObject actorPrefabInstance = UnityEngine.Object.Instantiate(buildParameters.Prefab, buildParameters.ParentTransform);
            Transform actorPrefabInstanceTransform = actorPrefabInstance.transform;
            // Position and rotation are assigned in world space after parenting, so the parent's
            // transform does not offset the spawn pose.
            actorPrefabInstanceTransform.position = buildParameters.SpawnPosition;
            actorPrefabInstanceTransform.rotation = Quaternion.Euler(buildParameters.SpawnEulerAngles);
            
            actorPrefabInstance.name = buildParameters.Name;
            
            // Prefabs without a TrafficActor get one added, so the rest of the builder can rely on
            // a non-null instance.
            _trafficActorInstance = actorPrefabInstance.GetComponent<TrafficActor>();
            if (_trafficActorInstance == null)
            {
                // Create the vehicle actor component
                _trafficActorInstance = actorPrefabInstance.AddComponent<TrafficActor>();
            }
            // If PreloadResources already created the module from the prefab, this call only
            // points the instance's Builder at this builder and keeps the existing module.
            TryCreateResourcesModule();

            // Id and car type are set before the instantiated event is fired, so its handlers see
            // an initialized actor.
            _trafficActorInstance.Initialize(BuildRequest.Id, buildParameters.TrafficCarType);
            //Callback if the user want some stuff happening on the created vehicle.
            buildParameters.FireVehicleActorPrefabInstantiatedEvent(_trafficActorInstance);

            //Retrieve the Bundle
            if (!TryGetBundleRoot(out _bundleRoot))
            {
                // Without a "Bundle" child, the actor root itself becomes the parent for the
                // loaded hierarchy.
                _bundleRoot = _trafficActorInstance.transform;
            }
            
            _trafficActorInstance.OnBeforeModulesCreated(16);
            
            //Create the VehicleActor's Modules
            CreateActorModules(buildParameters);

            // On failure the GameObject is destroyed, which Unity defers to the end of the frame,
            // and the caller then returns null instead of an operation.
            if (!_trafficActorInstance.PreloadInitialize(buildParameters.VehicleSaveData))
            {
                UnityEngine.Object.Destroy(_trafficActorInstance.gameObject);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asynchronous part of creation. The steps are set in order: HierarchyInstantiated,
        /// PartsAggregated, DynamicsInitialized, Complete. Shadow and audio loads run alongside and
        /// are awaited before the final initialization, so reaching Complete implies they have
        /// finished.
        /// </summary>
        private async Task PrepareActorInstance(TrafficActorBuildParameters buildParameters)
        {
            List<Task> requiredTasks = new List<Task>();
            // building the vehicle actor requires the id instance and its prefab, the guts of the vehicle's parts are downloaded in the background
            var bundleRootLayer = _bundleRoot.gameObject.layer;
            // The hierarchy is parented under the bundle root and given its layer. If this fails,
            // the method returns with the step still at BeforeCreation.
            if (!await _resourcesModule.InstantiateHierarchy(_bundleRoot, bundleRootLayer))
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>("InstantiateHierarchy failed, there is no point in continuing actor instanciation. Build Parameters : " + buildParameters.ToString() + ".", null);
                return;
            }
           
            await SetCreationStep(ActorCreationStep.HierarchyInstantiated);

            VehicleActorRenderingModule module = _trafficActorInstance.RenderingModule as VehicleActorRenderingModule;
            if (module != null)
            {
                // ExecuteSynchronously runs the continuation on whichever thread completes the
                // shadow load. It creates the shadow from the loaded shadow resources, on the
                // bundle root's layer.
                Task taskShadow = _resourcesModule.LoadShadowInstance()
                    .ContinueWith((task) =>
                            module.TryCreateShadow(_resourcesModule.ShadowResourcesHandler, _trafficActorInstance.transform, bundleRootLayer),
                        TaskContinuationOptions.ExecuteSynchronously);
                
                requiredTasks.Add(taskShadow);
            }
            
            //sound
            requiredTasks.Add(_resourcesModule.LoadAudio());

            //build body + rims + wheels + brakediscs + bodyparts(x4)
            _localBoundsInitialized = false;
            // The flag is reset so that false is the result if the event never fires. Subscribing
            // before UpdatePartsRendering lets OnAllPartsGraphicsInstantiated capture body bounds
            // while the parts are rendered.
            module.AllPartsGraphicsInstantiated += OnAllPartsGraphicsInstantiated;
            await module.UpdatePartsRendering(_resourcesModule, buildParameters.DestroyMergedMeshes);

            await SetCreationStep(ActorCreationStep.PartsAggregated);

            if (_trafficActorInstance.TrafficDynamicsModule != null)
            {
                // Bounds gathered during rendering are handed to the dynamics initialization; when
                // none were computed, LocalBoundsInitialized is false.
                TrafficActorDynamicsInitializationParameters parameters = new TrafficActorDynamicsInitializationParameters();
                parameters.LocalBoundsInitialized = _localBoundsInitialized;
                parameters.LocalBounds = _localBounds;
                
                // The dynamics coroutine is wrapped in an IAsyncOperation and polled, yielding on
                // each check, until it reports done.
                IAsyncOperation asyncOp = new IAsyncOperation(_trafficActorInstance.TrafficDynamicsModule.InitializeDynamicsComponentCoroutine(_trafficActorInstance, parameters), "dyn");
                asyncOp.Execute();
                while (!asyncOp.IsDone)
                    await Task.Yield();

                VehicleRacingLineActorModule racingLineModule = _trafficActorInstance.RacingLineModule;
            }

            //Initialize wheels
            if (_trafficActorInstance.TrafficWheelsModule != null)
            {
                // Wheels are initialized after dynamics and polled the same way.
                IAsyncOperation asyncOp = new IAsyncOperation(_trafficActorInstance.TrafficWheelsModule.InitializeWheels(), "_whl");
                asyncOp.Execute();
                while (!asyncOp.IsDone)
                    await Task.Yield();
            }
            
            // Unsubscribed here so that later parts updates do not recompute the bounds.
            module.AllPartsGraphicsInstantiated -= OnAllPartsGraphicsInstantiated;
            await SetCreationStep(ActorCreationStep.DynamicsInitialized);
            
            // Shadow and audio tasks started earlier are awaited only now, so DynamicsInitialized
            // can be reported before they finish.
            await Task.WhenAll(requiredTasks);
     
            // The final initialization with the full build parameters comes before Complete, so
            // completion handlers see a fully initialized actor.
            _trafficActorInstance.Initialize(buildParameters);
            // for ia driver, they gonna have to wait at least this creationstep or info dyn won't be valid
            await SetCreationStep(ActorCreationStep.Complete);
        }

        /// <summary>
        /// Searches the actor's hierarchy recursively for a child named "Bundle"; the out value is
        /// null when none is found.
        /// </summary>
        private bool TryGetBundleRoot(out Transform bundleRoot)
        {
            // could be understand as find actor parts root, 
            bundleRoot = _trafficActorInstance.transform.FindChildRecursively("Bundle");
            return bundleRoot != null;
        }
        

        
        /// <summary>
        /// Runs once all part graphics exist. The dynamics transform is moved to the origin with
        /// identity rotation so the body bounds come out relative to it, then its original pose is
        /// restored. The renderer names to include and exclude come from the TrafficDynamicsManager
        /// singleton.
        /// </summary>
        private void OnAllPartsGraphicsInstantiated()
        {
            //Initialize the second step of the creation : the collider.
            if (_trafficActorInstance.TrafficDynamicsModule != null)
            {
                Transform dynamicsTransform = _trafficActorInstance.TrafficDynamicsModule.TrafficDynamics.transform;
                Vector3 holdPosition = dynamicsTransform.position;
                Quaternion holdRotation = dynamicsTransform.rotation;
                dynamicsTransform.position = Vector3.zero;
                dynamicsTransform.rotation = Quaternion.identity;
            
                _localBoundsInitialized = BaseCollider.TryComputeBodyLocalBounds(
                    dynamicsTransform, 
                    TrafficDynamicsManager.Instance.BodyMeshRendererNames,
                    TrafficDynamicsManager.Instance.BodyMeshRendererNamesToExclude, out _localBounds);
                    
                dynamicsTransform.position = holdPosition;
                dynamicsTransform.rotation = holdRotation;
            }
        }
        #region Modules Methods 
        
        /// <summary>
        /// Attaches this builder to the instance, or to the prefab when no instance exists yet, and
        /// reads save data and quality tags from that same actor. The module is created only once:
        /// true means this call created it, false means an existing module was kept.
        /// </summary>
        private bool TryCreateResourcesModule()
        {
            // The builder is set on the instance when one exists, otherwise on the prefab.
            IBuilderAccessor actor = _trafficActorInstance;
            if (_trafficActorInstance == null)
            {
                _trafficActorPrefab.Builder = this;
                actor = _trafficActorPrefab;
            }
            else
            {
                _trafficActorInstance.Builder = this;
            }

            if (_resourcesModule == null)
            {
                _resourcesModule = new VehicleActorResourcesModule(actor.GetBuilderVehicleSaveData(), actor.GetBuilderUserQualityTags());
                return true;
            }

            return false;
        }
        
        
        /// <summary>
        /// Virtual, so derived builders can change which modules the actor gets. The resources
        /// module is added first. The rendering, dynamics and wheels modules set here are the ones
        /// PrepareActorInstance looks up later.
        /// </summary>
        protected virtual void CreateActorModules(TrafficActorBuildParameters buildParameters)
        {
            _trafficActorInstance.Builder = this;
            
            // Mandatory - Resources
            _trafficActorInstance.AddModule(_resourcesModule); //vehicleActorResourcesModule
            
            //--Modules--
            // Teleport
            _trafficActorInstance.TeleportDynamicsActorModule = new TeleportDynamicsActorModule(_trafficActorInstance);

            // Quality
            _trafficActorInstance.QualityModule =
                new VehicleActorQualityModule(_trafficActorInstance);

            //Rendering
            _trafficActorInstance.RenderingModule = new VehicleActorRenderingModule(_trafficActorInstance);

            // Parts
            _trafficActorInstance.PartsModule = new VehicleActorPartsModule(_trafficActorInstance);
            
            // Customization
            _trafficActorInstance.CustomizationModule = new VehicleActorCustomizationModule(_trafficActorInstance);

            //Actor Dynamics
            _trafficActorInstance.TrafficDynamicsModule = new TrafficActorDynamicsModule(_trafficActorInstance);

            // Wheel
            _trafficActorInstance.TrafficWheelsModule = new TrafficActorWheelsModule(_trafficActorInstance);

            //Sound
            _trafficActorInstance.AddModule((new TrafficActorSoundsModule(_trafficActorInstance)));
        }



        /// <summary>
        /// Does nothing when the step is unchanged, so no event repeats. The step event fires first
        /// with the int value. At Complete, every async handler is started before any is awaited,
        /// so they run concurrently, and the sync completion event fires only after all their tasks
        /// finish.
        /// </summary>
        private async Task SetCreationStep(ActorCreationStep actorCreationStep)
        {
            if (actorCreationStep != _currentCreationStep)
            {
                _currentCreationStep = actorCreationStep;
                if (_creationStepChangedEvent != null)
                {
                    _creationStepChangedEvent(_trafficActorInstance, (int)_currentCreationStep);
                }
                if(_currentCreationStep == ActorCreationStep.Complete)
                {
                    if (_creationCompletedAsyncEvent != null)
                    {
                        Delegate[] delegates = _creationCompletedAsyncEvent.GetInvocationList();
                        Task[] taskArray = new Task[delegates.Length];
                        // Invoking each delegate separately collects every returned Task; invoking
                        // the multicast delegate directly would return only the last handler's
                        // Task.
                        for (int i = 0; i < delegates.Length; i++) {
                            taskArray[i] = ((Func<TrafficActor, Task>)delegates[i])(_trafficActorInstance);
                        }
                        await Task.WhenAll(taskArray);
                    }

                    if (_creationCompletedEvent != null)
                    {
                        _creationCompletedEvent(_trafficActorInstance);
                    }
                }
            }
        }
        #endregion //Modules Methods

        #region Build Reusable Actor
        
        private bool TryFindCompatibleDeactivatedVehicleActor(TrafficActorBuildParameters buildParameters,
            TrafficActorFactory factory, out TrafficActor compatibleDeactivatedActor)
        {
            // Without a reusability policy, no deactivated actor is searched and the
            // fresh-creation path is taken.
            if (BuildRequest.ReusabilityPolicy == null)
            {
                compatibleDeactivatedActor = null;
                return false;
            }

            int deactivatedVehicleCount = factory.AvailableDeactivatedTrafficActorsCount;
            for (int i = 0; i < deactivatedVehicleCount; i++)
            {
            }
            
            compatibleDeactivatedActor = null;
            return false;
        }

        /// <summary>
        /// Reuses an existing actor: it is activated, moved to the spawn pose and re-initialized
        /// with the request's id and car type, and its bundle root is resolved the same way as for
        /// a new instance. No operation is returned on this path.
        /// </summary>
        private IAsyncOperation ReuseDeactivatedVehicleAsyncOperation(TrafficActorBuildParameters buildParameters, TrafficActor actor,
            TrafficActorFactory factory)
        {
            actor.Activate();

            _trafficActorInstance = actor;
            Transform trafficActorTransform = _trafficActorInstance.transform;
            trafficActorTransform.position = buildParameters.SpawnPosition;
            trafficActorTransform.rotation = Quaternion.Euler(buildParameters.SpawnEulerAngles);

            _trafficActorInstance.Initialize(BuildRequest.Id, buildParameters.TrafficCarType);

            //Retrieve the Bundle
            if (!TryGetBundleRoot(out _bundleRoot))
            {
                _bundleRoot = _trafficActorInstance.transform;
            }

            ReuseActorModules();
            return null;
        }

        private void ReuseActorModules()
        {
        }

        private IEnumerator PrepareReusedActorInstanceCoroutine(VehicleActorBuildParameters buildParameters)
        {
            yield break;
        }
        #endregion //Build Reusable Actor

        #region Log
        /// <summary>
        /// The Conditional attribute removes calls to these methods, including evaluation of their
        /// arguments, unless DEBUG_ACTOR_FACTORY is defined.
        /// </summary>
        [Conditional("DEBUG_ACTOR_FACTORY")]
        protected void LogWarning(string message)
        {
            Logger.LogWarning(GetType().ToString(), message);
        }

        [Conditional("DEBUG_ACTOR_FACTORY")]
        protected void LogError(string message)
        {
            Logger.LogError(GetType().ToString(), message);
        }
        #endregion //Log
    }
}
