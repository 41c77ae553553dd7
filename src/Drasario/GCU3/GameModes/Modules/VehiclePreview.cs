/*
 * The scene side of the vehicle preview. It keeps per-player cameras and vehicle spawners in two
 * dictionaries keyed by player id, which Initialize creates and OnDestroy clears. Cameras and
 * spawners are instantiated from prefabs under this object on first use and reused afterwards.
 * Stick input overrides the spin of player 1's or player 2's rotator, and each spawned actor's
 * name goes to a single shared text displayer.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Gameplay;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.GCU3.GameModes.Modules
{
    using Camera = UnityEngine.Camera;
    public sealed class VehiclePreview : MonoBehaviour
    {
        public Transform Player1VehicleRoot => _player1VehicleRoot;
        public Transform Player2VehicleRoot => _player2VehicleRoot;
        public Transform LightingRoot => _lightingRoot;

        /// <summary>
        /// Scales the normalized stick vector: with 50 and input (0, 0.5, 0), the override becomes
        /// (0, 25, 0).
        /// </summary>
        [SerializeField] private float _stickRotationSpeedMultiplier = 50.0f;
        [SerializeField] private UnityEngine.Camera _cameraPrefab = null;
        [SerializeField] private VehicleSpawner _vehicleSpawnerPrefab = null;
        [SerializeField] private Transform _player1VehicleRoot = null;
        [SerializeField] private Transform _player2VehicleRoot = null;
        [SerializeField] private Transform _lightingRoot = null;
        [SerializeField] private TextDisplayer _vehicleNameDisplayer = null;
        [SerializeField] private AnimationEulerRotator _player1AnimationEulerRotator = null;
        [SerializeField] private AnimationEulerRotator _player2AnimationEulerRotator = null;

        /// <summary>
        /// Null until Initialize runs, so GetRenderCamera, RegisterPlayerUse, UnregisterPlayerUse
        /// and GetVehicleSpawner must come after it.
        /// </summary>
        private Dictionary<int, UnityEngine.Camera> _cameraPerPlayerId = null;
        private Dictionary<int, VehicleSpawner> _vehicleSpawnerPerPlayerId = null;

        public void Initialize()
        {
            // The ??= keeps existing dictionaries, so repeated calls do not drop registered
            // cameras or spawners.
            _cameraPerPlayerId ??= new();
            _vehicleSpawnerPerPlayerId ??= new();
        }

        private void OnDestroy()
        {
            if (_cameraPerPlayerId != null)
            {
                _cameraPerPlayerId.Clear();
                _cameraPerPlayerId = null;
            }

            if (_vehicleSpawnerPerPlayerId != null)
            {
                foreach (KeyValuePair<int, VehicleSpawner> vehicleSpawnerByPlayerId in _vehicleSpawnerPerPlayerId)
                {
                    // Unsubscribes before clearing so the spawners no longer call back into this
                    // destroyed component.
                    vehicleSpawnerByPlayerId.Value.ActorSpawned -= OnActorSpawned;
                }
                _vehicleSpawnerPerPlayerId.Clear();
                _vehicleSpawnerPerPlayerId = null;
            }
        }

        /// <summary>
        /// Returns null for a player that was never registered.
        /// </summary>
        public UnityEngine.Camera GetRenderCamera(in int playerId)
        {
            if (_cameraPerPlayerId.ContainsKey(playerId))
            {
                return _cameraPerPlayerId[playerId];
            }

            return null;
        }

        /// <summary>
        /// Creates the camera once per player and reuses it afterwards. It is always left inactive;
        /// a preview request turns it on.
        /// </summary>
        public void RegisterPlayerUse(in int playerId)
        {
            if (!_cameraPerPlayerId.ContainsKey(playerId))
            {
                UnityEngine.Camera camera = Object.Instantiate(_cameraPrefab, transform);
                _cameraPerPlayerId.Add(playerId, camera);
            }

            _cameraPerPlayerId[playerId].gameObject.SetActive(false);
        }

        public void UnregisterPlayerUse(in int playerId)
        {
            if (_cameraPerPlayerId.ContainsKey(playerId))
            {
                _cameraPerPlayerId[playerId].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Lazily creates one spawner per player and subscribes to its ActorSpawned, so every
        /// vehicle it spawns updates the name display.
        /// </summary>
        public VehicleSpawner GetVehicleSpawner(int playerId)
        {
            if (_vehicleSpawnerPerPlayerId.ContainsKey(playerId))
            {
                return _vehicleSpawnerPerPlayerId[playerId];
            }

            VehicleSpawner vehicleSpawner = Object.Instantiate(_vehicleSpawnerPrefab, transform);
            vehicleSpawner.ActorSpawned += OnActorSpawned;
            _vehicleSpawnerPerPlayerId.Add(playerId, vehicleSpawner);
            return vehicleSpawner;
        }

        /// <summary>
        /// Only player ids 0 and 1 map to rotators; any other id is ignored.
        /// </summary>
        public void SetNormalizedRotationSpeedOverride(Vector3 rotationSpeedNormalized, int playerId = 0)
        {
            if (playerId == 0)
            {
                _player1AnimationEulerRotator.SetRotationSpeedOverride(_stickRotationSpeedMultiplier * rotationSpeedNormalized);
            }

            if (playerId == 1)
            {
                _player2AnimationEulerRotator.SetRotationSpeedOverride(_stickRotationSpeedMultiplier * rotationSpeedNormalized);
            }
        }

        public void RemoveRotationSpeedOverride(int playerId = 0)
        {
            if (playerId == 0)
            {
                _player1AnimationEulerRotator.RemoveRotationSpeedOverride();
            }

            if (playerId == 1)
            {
                _player2AnimationEulerRotator.RemoveRotationSpeedOverride();
            }
        }

        /// <summary>
        /// One displayer serves both players, so the most recent spawn from any player sets the
        /// name shown.
        /// </summary>
        private void OnActorSpawned(VehicleActor actor)
        {
            string vehicleName = GCU3VehicleNameHelper.ComputeVehicleName(((IVehicleActor)actor).VehicleModel.VehicleDescription);
            _vehicleNameDisplayer.Initialize(vehicleName);
        }
    }
}
