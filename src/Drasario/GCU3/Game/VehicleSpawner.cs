/*
 * Spawns vehicle actors at the spawner, either on its own according to a serialized policy or when
 * called. Each spawn waits for the vehicle catalog, then builds the actor through a fresh
 * VehicleActorFactory. If placement is on, it raycasts at the same time for a surface to snap
 * onto. The previously spawned actor is then destroyed or deactivated, and ActorSpawned is raised.
 * Tracked actors are destroyed together with the spawner.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.Game.Actor;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Unity.Physics;
using Unity.Physics.Authoring;
using UnityEngine;
using RaycastHit = Unity.Physics.RaycastHit;

namespace Drasario.GCU3.Game
{
    public class VehicleSpawner : MonoBehaviour
    {
        /// <summary>
        /// Adding removes the handler first, so subscribing the same handler twice still leaves
        /// only one subscription.
        /// </summary>
        public event Action<VehicleActor> ActorSpawned
        {
            add
            {
                _actorSpawnedEvent -= value;
                _actorSpawnedEvent += value;
            }
            remove => _actorSpawnedEvent -= value;
        }

        /// <summary>
        /// Exposes the live list. It is null before the first spawn and after OnDestroy.
        /// </summary>
        public List<VehicleActor> SpawnedActors => _spawnedActors;

        protected GameObject VehiclePrefab => _vehiclePrefab;

        /// <summary>
        /// Spawns from a random preset with no cancellation token and with placement on. Start and
        /// the game-mode callbacks call it and discard the returned task.
        /// </summary>
        public async Task SpawnVehicle()
        {
            if (_vehiclePresets == null || _vehiclePresets.Count <= 0)
            {
                IDrasarioLogger.LogError<GCU3Tags>($"No preset in VehicleSpawner {gameObject.name}", gameObject);
                return;
            }

            VehicleCatalog vehicleCatalog =
                DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            while (!vehicleCatalog.IsCatalogLoaded)
                await Task.Yield();

            GCU3VehicleSaveData vehicleSaveData =
                _vehiclePresets[UnityEngine.Random.Range(0, _vehiclePresets.Count)].GenerateVehicleSaveData();
            await SpawnVehicle(vehicleSaveData, default);
        }

        /// <summary>
        /// Starts the build and, if placeVehicle is true, the surface search together, so the
        /// raycast timeout overlaps the build instead of following it.
        /// </summary>
        public async Task<VehicleActor> SpawnVehicle(GCU3VehicleSaveData vehicleSaveData,
            CancellationToken token, bool placeVehicle = true)
        {
            VehicleCatalog vehicleCatalog =
                DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            while (!vehicleCatalog.IsCatalogLoaded)
            {
                await Task.Yield();
                token.ThrowIfCancellationRequested();
            }

            Task<VehicleActor> spawnTask = InstantiateVehicleAsync(vehicleSaveData, token);

            VehicleActor newVehicle;

            if (placeVehicle)
            {
                Task<(bool casted, Vector3 position, Quaternion rotation)> positioningTask =
                    ComputeTransformAsync(RAYCAST_TIMEOUT_DURATION, token);

                await Task.WhenAll(spawnTask, positioningTask);
                // An actor that finished building while the token was cancelled is destroyed here,
                // since it will be neither returned nor tracked.
                if (token.IsCancellationRequested && spawnTask.Result != null)
                    Destroy(spawnTask.Result.gameObject);
                token.ThrowIfCancellationRequested();

                (bool casted, Vector3 position, Quaternion rotation) transform = positioningTask.Result;

                newVehicle = spawnTask.Result;
                // Set the new vehicle to a valid transform
                if (transform.casted)
                {
                    // Here transform is the local tuple, not the component. Without a hit, the
                    // actor keeps the pose its build gave it.
                    newVehicle.transform.SetPositionAndRotation(transform.position, transform.rotation);
                }
            }
            else
            {
                newVehicle = await spawnTask;
                if (token.IsCancellationRequested && newVehicle != null)
                    Destroy(newVehicle.gameObject);
                token.ThrowIfCancellationRequested();
            }

            _spawnedActors ??= new List<VehicleActor>();

            if (_spawnedActors.Count > 0)
            {
                // Only the last tracked actor is handled. It is either destroyed and removed, or
                // deactivated and kept; in the second case the list grows with every spawn.
                VehicleActor previousVehicle = _spawnedActors[^1];
                if (_destroyPreviousActor)
                {
                    Destroy(previousVehicle.gameObject);
                    _spawnedActors.RemoveAt(_spawnedActors.Count - 1);
                }
                else
                {
                    previousVehicle.Deactivate();
                }
            }

            // Track new vehicle
            _spawnedActors.Add(newVehicle);

            // The event is raised after tracking, so handlers already find the actor in
            // SpawnedActors.
            _actorSpawnedEvent?.Invoke(newVehicle);

            return newVehicle;
        }

        // This could be where one could define specific custom PID, inputProcessors (steering curve), etc.
        protected virtual async Task<VehicleActorBuildRequest> CreateBuildRequest(VehicleActorFactory factory,
            GCU3VehicleSaveData vehicleSaveData, CancellationToken token)
        {
            VehicleCatalog vehicleCatalog =
                DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            while (!vehicleCatalog.IsCatalogLoaded)
            {
                // Returns null instead of throwing. InstantiateVehicleAsync checks the token right
                // after this call, so the null request never reaches the factory.
                if (token.IsCancellationRequested)
                    return null;
                
                await Task.Yield();
            }

            // Uses the serialized prefab, the given save data, the spawner's transform and invalid
            // network initialization parameters.
            VehicleActorBuildParameters parameters = new(_vehiclePrefab.gameObject,
                vehicleSaveData, "SpawnerActor", transform, null, IVehicleActorNetworkModule.NetworkInitializationParameters.INVALID, null);

            return factory.CreateBuildRequest<DisplayVehicleActorBuildRequest>(parameters);
        }

        /// <summary>
        /// Destroys every tracked actor, deactivated ones included, then drops the list and all
        /// ActorSpawned handlers. Unsubscribing is harmless if Start never subscribed.
        /// </summary>
        private void OnDestroy()
        {
            if (_spawnedActors != null)
            {
                foreach (VehicleActor spawnedActor in _spawnedActors)
                {
                    if (spawnedActor != null && spawnedActor.gameObject != null)
                    {
                        Destroy(spawnedActor.gameObject);
                    }
                }
                _spawnedActors.Clear();
                _spawnedActors = null;
            }

            _actorSpawnedEvent = null;

            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModePreStarted -= OnGameModePreStarted;
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            }
        }

        private void Start()
        {
            // Only AtStart spawns immediately. The game-mode policies subscribe only if a
            // GameModeManager exists; otherwise nothing ever spawns. OnDemand leaves spawning to
            // callers.
            switch (_spawnPolicy)
            {
                case SpawnPolicy.AtStart:
                    _ = SpawnVehicle();
                    break;
                case SpawnPolicy.AtNextGameModePreStart:
                    if (GameModeManager.HasInstance)
                        GameModeManager.Instance.GameModePreStarted += OnGameModePreStarted;
                    break;
                case SpawnPolicy.AtNextGameModeStart:
                    if (GameModeManager.HasInstance)
                        GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
                    break;
                case SpawnPolicy.OnDemand:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each call uses its own factory. The factory and the build request are deleted once the
        /// operation reports IsDone, which is polled after each yield.
        /// </summary>
        private async Task<VehicleActor> InstantiateVehicleAsync(GCU3VehicleSaveData vehicleSaveData,
            CancellationToken token)
        {
            VehicleActorFactory factory = new();
            factory.Initialize();

            VehicleActorBuildRequest buildRequest = null;
            VehicleActorCreationAsyncOperation actorCreationAsyncOperation = null;

            try
            {
                /// Build request
                buildRequest = await CreateBuildRequest(factory, vehicleSaveData, token);
                token.ThrowIfCancellationRequested();

                /// Factory
                factory.TryAddBuildRequest(buildRequest);
                actorCreationAsyncOperation = factory.CreateActorAsyncOperation(buildRequest.Id) as
                    VehicleActorCreationAsyncOperation;

                /// Creation instance
                actorCreationAsyncOperation.Execute();

                while (!actorCreationAsyncOperation.IsDone)
                {
                    await Task.Yield();
                    token.ThrowIfCancellationRequested();
                }

                factory.Delete();
                buildRequest?.Delete();

                return actorCreationAsyncOperation.VehicleActor;
            }
            catch (OperationCanceledException)
            {
                // A build that has already started is not abandoned. It is handed, unawaited, to
                // WaitThenCleanCancelledOperation, and the exception is rethrown.
                if (actorCreationAsyncOperation != null)
                {
                    WaitThenCleanCancelledOperation(actorCreationAsyncOperation, factory, buildRequest);
                }

                throw;
            }
        }

        /// <summary>
        /// Rays start one unit above or below the spawner and run two units, so each covers from
        /// one unit above the spawner to one unit below it.
        /// </summary>
        private readonly Vector3 RAYCAST_START_OFFSET = Vector3.up;

        private readonly float RAYCAST_LENGTH = 2f;

        /// <summary>
        /// Timeout in milliseconds for Task.Delay; 10000 is ten seconds.
        /// </summary>
        private readonly int RAYCAST_TIMEOUT_DURATION = 10000;

        /// <summary>
        /// When false, earlier actors are deactivated and kept instead of destroyed.
        /// </summary>
        [SerializeField]
        private bool _destroyPreviousActor = true;

        [SerializeField] private SpawnPolicy _spawnPolicy;

        [SerializeField] private bool _hasDynamics = true;
        /// <summary>
        /// Physics categories to snap to. Nothing turns the surface search off.
        /// </summary>
        [SerializeField] private PhysicsCategoryTags _snapsTo;

        [SerializeField] [Header("Vehicles")] private GameObject _vehiclePrefab;
        [SerializeField] private string _vehicleName;
        /// <summary>
        /// Read only by the parameterless SpawnVehicle. An empty or null list logs an error and
        /// nothing is spawned.
        /// </summary>
        [SerializeField] [Space] private List<VehiclePreset> _vehiclePresets;

        private List<VehicleActor> _spawnedActors;
        private Action<VehicleActor> _actorSpawnedEvent;

        /// <summary>
        /// Polls until a ray hits or the delay ends. Cancelling the caller's token returns default
        /// (no hit) instead of throwing. The delay has its own token source so the finally block
        /// can stop the timer when the search ends early. The warning is logged only after the full
        /// delay.
        /// </summary>
        private async Task<(bool casted, Vector3 position, Quaternion rotation)> ComputeTransformAsync(
            int millisecondsDelay, CancellationToken token)
        {
            if (_snapsTo.Equals(PhysicsCategoryTags.Nothing))
                return (false, Vector3.zero, Quaternion.identity);

            CancellationTokenSource cancellationTokenSource = new();
            Task delayTask = Task.Delay(millisecondsDelay, cancellationTokenSource.Token);

            try
            {
                while (!delayTask.IsCompletedSuccessfully)
                {
                    // The physics world is read again on every attempt, so colliders that appear
                    // while waiting can still be found.
                    DOTSSingletonHelper.TryGetSingleton(out PhysicsWorldSingleton physicsWorldSingleton);
                    PhysicsWorld physicsWorld = physicsWorldSingleton.PhysicsWorld;

                    // Spawner at y = 5: the first ray runs down from 6 to 4. The rotation keeps
                    // the spawner's forward and takes the hit normal as up.
                    if (CastRayToCollider(physicsWorld, RAYCAST_START_OFFSET, out RaycastHit hit))
                    {
                        return (true, hit.Position, MathUtils.LookRotationKeepUp(transform.forward, hit.SurfaceNormal));
                    }

                    // The fallback ray runs up from 4 to 6 and negates the normal. A face hit from
                    // below has a normal pointing down, so the result still points up.
                    if (CastRayToCollider(physicsWorld, -RAYCAST_START_OFFSET, out RaycastHit secondaryHit))
                    {
                        return (true, secondaryHit.Position,
                            MathUtils.LookRotationKeepUp(transform.forward, -secondaryHit.SurfaceNormal));
                    }

                    await Task.Yield();

                    if (token.IsCancellationRequested)
                        return default;
                }
            }
            finally
            {
                if (delayTask.IsCompletedSuccessfully)
                    IDrasarioLogger.LogWarning<GCU3Tags>(
                        $"No snapping collider for flag {_snapsTo.Value} could be found before timeout for {nameof(VehicleSpawner)} {gameObject.name}.",
                        "Spawned actor will appear on top of spawner.", gameObject);
                else
                    cancellationTokenSource.Cancel();
            }

            return (false, Vector3.zero, Quaternion.identity);
        }

        /// <summary>
        /// The filter belongs to every category and collides only with _snapsTo. The end point lies
        /// RAYCAST_LENGTH back along the offset direction.
        /// </summary>
        private bool CastRayToCollider(PhysicsWorld physicsWorld, Vector3 offsetFromActor, out RaycastHit hit)
        {
            CollisionFilter collisionFilter = new()
            {
                BelongsTo = PhysicsCategoryTags.Everything.Value,
                CollidesWith = _snapsTo.Value
            };

            Vector3 start = transform.position + offsetFromActor;
            Vector3 end = start - offsetFromActor.normalized * RAYCAST_LENGTH;

            var raycastInput = new RaycastInput
            {
                Start = start,
                End = end,
                Filter = collisionFilter
            };

            return physicsWorld.CastRay(raycastInput, out hit);
        }

        /// <summary>
        /// Runs unawaited after a cancelled build. The actor is detached and kept across scene
        /// loads until the operation is done; then it is destroyed and the factory and request are
        /// deleted.
        /// </summary>
        private async void WaitThenCleanCancelledOperation(
            VehicleActorCreationAsyncOperation actorCreationAsyncOperation, VehicleActorFactory factory,
            VehicleActorBuildRequest buildRequest)
        {
            actorCreationAsyncOperation.VehicleActor.transform.parent = null;
            DontDestroyOnLoad(actorCreationAsyncOperation.VehicleActor.gameObject);

            while (!actorCreationAsyncOperation.IsDone)
            {
                await Task.Yield();
            }

            if (actorCreationAsyncOperation.VehicleActor != null)
            {
                Destroy(actorCreationAsyncOperation.VehicleActor.gameObject);
            }

            factory?.Delete();
            buildRequest?.Delete();
        }

        /// <summary>
        /// Unsubscribes before spawning, so only the next pre-start triggers a spawn.
        /// </summary>
        private void OnGameModePreStarted(ref QueuedAsyncOperations operations)
        {
            GameModeManager.Instance.GameModePreStarted -= OnGameModePreStarted;
            _ = SpawnVehicle();
        }

        /// <summary>
        /// Same one-shot pattern for game-mode start.
        /// </summary>
        private void OnGameModeStarted(IGameMode gameMode)
        {
            GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            _ = SpawnVehicle();
        }

        private enum SpawnPolicy
        {
            AtStart,
            AtNextGameModePreStart,
            AtNextGameModeStart,
            OnDemand,
        }
    }
}
