/*
 * Gives a vehicle actor its dashboard. Initialize reads the dashboard reference from the vehicle
 * description's extension and, unless that reference is the default, starts loading the prefab. On
 * load, the prefab is instantiated under the actor and its DashboardDirector is connected to the
 * actor. DashboardDirectorConnected fires if that director reports IsConnected. Delete stops the
 * load and drops references and subscribers, and the remaining lifecycle hooks do nothing.
 */
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using System;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    public sealed class VehicleActorDashboardModule : IActorModule, IDeletable, IInitializationActorModule
    {
        private VehicleActor _vehicleActor;
        private DashboardDirector _dashboardDirector;
        private AddressableLoader<GameObject> _dashboardLoader;
        private Action<DashboardDirector, VehicleActor> _dashboardDirectorConnectedEvent;

        public DashboardDirector Director => _dashboardDirector;
        public event Action<DashboardDirector, VehicleActor> DashboardDirectorConnected
        {
            add
            {
                // Remove-then-add prevents duplicate subscription; listeners added after the
                // connection aren't called back and can check Director instead.
                _dashboardDirectorConnectedEvent -= value;
                _dashboardDirectorConnectedEvent += value;
            }
            remove
            {
                _dashboardDirectorConnectedEvent -= value;
            }
        }

        public VehicleActorDashboardModule(VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;
        }
        public void Delete()
        {
            _vehicleActor = null;
            // Unsubscribing keeps a load that finishes later from instantiating a dashboard for a
            // deleted module.
            if (_dashboardLoader != null)
            {
                _dashboardLoader.AssetLoaded -= OnDashboardLoaded;
                _dashboardLoader.Dispose();
                _dashboardLoader = null;
            }
            _dashboardDirector = null;
            _dashboardDirectorConnectedEvent = null;
        }

        public void Initialize()
        {
            var dashboardAddressableRef = _vehicleActor.VehicleModel
                .VehicleDescription.GetExtension<DashboardVehicleDescriptionExtension>()
                .DashboardAddressableRef;

            // A default reference means the vehicle has no dashboard, and Director then stays
            // null.
            if (!dashboardAddressableRef.IsDefault())
            {
                _dashboardLoader = new AddressableLoader<GameObject>((string)dashboardAddressableRef.RuntimeKey);
                _dashboardLoader.AssetLoaded += OnDashboardLoaded;
                _dashboardLoader.TryLoadAsset();
            }
        }

        public void Deactivate()
        {
        }

        public void Activate()
        {
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }

        public void OnModuleAttached()
        {
        }

        public void OnModuleDetached()
        {
        }

        private void OnDashboardLoaded(GameObject loadedPrefab)
        {
            // Unsubscribed first, so any later AssetLoaded raise can't instantiate a second
            // dashboard.
            _dashboardLoader.AssetLoaded -= OnDashboardLoaded;

            var dashboardInstance = UnityEngine.Object.Instantiate(loadedPrefab, _vehicleActor.transform);
            // Moves the dashboard to the end of the vehicle transform's children.
            dashboardInstance.transform.SetAsLastSibling();
            // The prefab root must carry a DashboardDirector, since Connect is called on it
            // directly.
            _dashboardDirector = dashboardInstance.GetComponent<DashboardDirector>();
            _dashboardDirector.Connect(_vehicleActor);
            // IsConnected is false when the actor has no dynamics module, so listeners only hear
            // of directors that have OwnerDynamics.
            if (_dashboardDirector.IsConnected)
            {
                _dashboardDirectorConnectedEvent?.Invoke(_dashboardDirector, _vehicleActor);
            }
        }
    }
}
