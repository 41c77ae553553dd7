/*
 * Builds a running car dynamics simulation on this GameObject from the vehicle physics catalog. On
 * Start it either begins creation at once, if the catalog is already loaded, or waits for the
 * catalog's loaded event, and creation then also waits for the whole database. The serialized
 * description id and mode pick the dynamics data, which feeds both a placeholder box renderer and
 * CarDynamics, while the profile supplies the collider and collision flags. OnDestroy stops the
 * coroutines and drops the event subscription.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Vehicle;
using System.Collections;
using UnityEngine;

namespace Drasario.Racing.DynamicsContext
{
    public class DynamicsInstantiator : MonoBehaviour
    {
        [Header("Vehicle Identifiers")]
        [SerializeField] private VehiclePhysicsDescription.DynamicsMode _mode;
        [SerializeField] private VehicleDynamicsProfile _vehicleDynamicsProfile;
        [SerializeField] private int _physicsDescriptionId;
        public int PhysicsDescriptionId { get => _physicsDescriptionId; set => _physicsDescriptionId = value; }

        /// <summary>
        /// Each instance gets its own player input controller, which is handed to the dynamics when
        /// its components are instantiated.
        /// </summary>
        private VehicleInputController _inputController = new PlayerInputController();
        private CarDynamics _dynamics;
        private VehiclePhysicsCatalog _physicsCatalog;

        private IEnumerator Start()
        {
            if (DatabaseManager.Instance != null)
            {
                VehiclePhysicsCatalog physicsCatalog = DatabaseManager.Instance.GetCatalog<VehiclePhysicsCatalog>();

                // When the catalog is not yet loaded, creation is deferred to OnCatalogLoaded;
                // otherwise it starts immediately.
                if (!physicsCatalog.IsCatalogLoaded)
                {
                    physicsCatalog.CatalogLoadedEvent += OnCatalogLoaded;
                }
                else
                {
                    StartCoroutine(TryCreateDynamics());
                }
            }
            else
            {
                yield break;
            }
            yield break;
        }

        private void OnValidate()
        {
        }

        private void OnDestroy()
        {
            StopAllCoroutines();
            if (DatabaseManager.HasInstance)
            {
                DatabaseManager.Instance.GetCatalog<VehiclePhysicsCatalog>().CatalogLoadedEvent -= OnCatalogLoaded;
            }
        }

        private void OnCatalogLoaded(ICatalog catalog)
        {
            // Unity's overloaded equality makes this comparison false once the component is
            // destroyed, so a late event does not start a coroutine on a dead object.
            if (this != null && catalog is VehiclePhysicsCatalog)
            {
                StartCoroutine(TryCreateDynamics());
            }
        }

        private IEnumerator TryCreateDynamics()
        {
            // A loaded physics catalog alone is not enough here; this polls once per frame until
            // the whole database reports loaded.
            while (!DatabaseManager.Instance.IsDatabaseLoaded)
            {
                yield return null;
            }
            _physicsCatalog = DatabaseManager.Instance.GetCatalog<VehiclePhysicsCatalog>();
            VehiclePhysicsDescription description = _physicsCatalog.Data.GetDescription((UniqueId)_physicsDescriptionId);

            TryCreateRequiredComponents();

            VehiclePhysicsDescription.DynamicsDataDynamicsMode dynamicsMode = description.GetDynamicsDataDynamicsMode(_mode);
            DynamicsData dynamicsData = dynamicsMode.DynamicsData;

            InitializeDefaultRenderer(dynamicsData);
            _dynamics.InstantiateComponents(
                true,
                dynamicsData, 
                dynamicsMode.BuildContextsDataDescription((UniqueId)_physicsDescriptionId), 
                _inputController,
                _vehicleDynamicsProfile.UseSimplifiedCollider, 
                _vehicleDynamicsProfile.HasCollision, 
                _vehicleDynamicsProfile.HasCollisionWithVehicle);
            // The simulation is paused while it is started and moved to this object's transform,
            // then resumed, so it continues from that pose.
            _dynamics.TryPauseSimulation(true);
            _dynamics.StartDynamics();
            _dynamics.SetTransformWithVelocity(transform, true, false, 0.0f);
            _dynamics.TryPauseSimulation(false);
            OnValidate();
        }

        private void TryCreateRequiredComponents()
        {
            // Reuses a CarDynamics already on the object and only adds one when none exists.
            _dynamics = gameObject.GetComponent<CarDynamics>();
            if (_dynamics == null)
            {
                _dynamics = gameObject.AddComponent<CarDynamics>();
            }
        }
        private void InitializeDefaultRenderer(DynamicsData dynamicsData)
        {
            CarDynamicsData carDynamicsData = dynamicsData as CarDynamicsData;

            // 车身长度：前后轮轴的 Z 距离
            float frontZ = float.MinValue;
            float rearZ = float.MaxValue;
            float tireWidth = 0;
            // Example: axles at Z 1.4 and -1.2 with widths 1.6 and 1.5 give frontZ 1.4, rearZ
            // -1.2, a length of 2.6 and a width of 1.6, so the box is centred at Z 0.1.
            foreach (AxleHubMechanismData axle in carDynamicsData.FourWheelElementData.AxleDataArray)
            {
                if (axle.LocalPositionZ > frontZ)
                {
                    frontZ = axle.LocalPositionZ;
                }
                if (axle.LocalPositionZ < rearZ)
                {
                    rearZ = axle.LocalPositionZ;
                }

                if (axle.Width > tireWidth)
                {
                    tireWidth = axle.Width;
                }
            }
            float wheelDistance = Mathf.Abs(frontZ - rearZ);

            float vehicleWidth = tireWidth;

            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            // The box is only a visual placeholder, so its collider is removed to keep it out of
            // physics.
            Destroy(body.GetComponent<Collider>());
            // With worldPositionStays false, the local values set below place the box relative to
            // the vehicle.
            body.transform.SetParent(transform, false);

            body.transform.localPosition = new Vector3(0f, 0f, (frontZ + rearZ) * 0.5f);
            body.transform.localRotation = Quaternion.identity;

            // Unity Cube 默认边长 1，按长宽高缩放
            body.transform.localScale = new Vector3(
                vehicleWidth,
                1f,
                wheelDistance
            );

        }
    }
}
