/*
 * Sits on an instantiated dashboard prefab and links the vehicle actor it is connected to with
 * every dashboard component in the prefab's hierarchy. Connect stores the owner and looks up its
 * sensors module. It then resolves the transform used for physical vehicle rotation, and finally
 * collects and initializes all IDashboardComponent children, handing each this director so it can
 * reach sensors, the owner, its Dynamics and that transform. Update passes the frame delta to
 * components that report HasUpdate, and OnDestroy disposes every component and drops the shared
 * references.
 */
using Drasario.Racing;
using Drasario.Common;
using Drasario.GCU3.Sensors;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using System;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    using Dynamics = Drasario.Vehicle.Dynamics;
    [HelpURL("https://wiki.example/wiki/spaces/EN/pages/2696904705/Dynamic+Dashboards")]
    public sealed class DashboardDirector : MonoBehaviour
    {
        /// <summary>Relative path from the <see cref="_dashboardOwner"/>'s transform.</summary>
        [SerializeField] private string _physicalVehicleTransformName = string.Empty;
        /// <summary>
        /// Splits _physicalVehicleTransformName into path segments; for example, "Body/Pivot" with
        /// '/' gives Body, then Pivot.
        /// </summary>
        [SerializeField] private char _separatorChar = '/';

        // ########################################
        // Properties
        // ########################################
        #region Properties

        public VehicleActor DashboardOwner => _dashboardOwner;
        public Transform PhysicalVehicleTransform => _physicalVehicleTransform;
        public Dynamics OwnerDynamics => _ownerDynamics;
        /// <summary>
        /// True only after Connect found a dynamics module on the owner; components are initialized
        /// even when this stays false.
        /// </summary>
        public bool IsConnected => _isConnected;
        #endregion


        private VehicleActor _dashboardOwner;
        private Transform _physicalVehicleTransform;
        private Dynamics _ownerDynamics;
        private SensorsActorModule _ownerSensors;
        /// <summary>
        /// Filled by Connect from all children, inactive ones included; null before Connect and
        /// after OnDestroy.
        /// </summary>
        private IDashboardComponent[] _components;
        private bool _isConnected;

        private void OnDestroy()
        {
            // Components exist only if Connect ran; clearing the array afterwards makes
            // TryGetFirstComponent report nothing.
            if (_components != null)
            {
                for (int i = 0, length = _components.Length; i < length; i++)
                    _components[i].Dispose();
                _components = null;
            }
            _dashboardOwner = null;
            _ownerDynamics = null;
            _ownerSensors = null;
            _physicalVehicleTransform = null;
        }

        // Update is called once per frame
        void Update()
        {
            // Read once so every component receives the same delta this frame.
            float deltaTime = Time.deltaTime;
            foreach (var component in _components)
            {
                // Components with HasUpdate false, such as dashboard textures, are skipped.
                if(component.HasUpdate)
                    component.OnUpdate(deltaTime);
            }
        }

        /// <summary>
        /// Whenever a certain component wants to register itself to a sensor.
        /// </summary>
        public ISensor RetrieveSensor(ISensorAsset sensorAsset) => _ownerSensors?.RetrieveSensor(sensorAsset);

        public void Connect(VehicleActor owner)
        {
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));

            _dashboardOwner = owner;
            // Sensors are looked up before components are initialized because components call
            // RetrieveSensor from Initialize; without the module that call yields null and only a
            // warning is logged here.
            if (!_dashboardOwner.TryGetFirstModule(out _ownerSensors))
            {
                IDrasarioLogger.LogWarning<RacingTags.Vehicle>(
                    $"Vehicle {_dashboardOwner}" +
                    $" has a connected {nameof(DashboardDirector)}" +
                    $" but no {nameof(SensorsActorModule)}. Components might not work as expected.");
            }

            // Resolved before components initialize so they can already read
            // PhysicalVehicleTransform there.
            _physicalVehicleTransform = FindPhysicalVehicleTransform();

            // Passing true includes components on inactive children, so hidden dashboard parts are
            // still initialized and disposed.
            _components = GetComponentsInChildren<IDashboardComponent>(true);
            for (int i = 0, length = _components.Length; i < length; i++)
                _components[i].Initialize(this);

            // A missing dynamics module leaves OwnerDynamics null and IsConnected false, though
            // the components are already initialized.
            if (owner.DynamicsModule == null)
                return;

            _ownerDynamics = owner.DynamicsModule.Dynamics;
            _isConnected = true;
        }

        /// <summary>
        /// Tries to get the first dashboard component of the type <typeparamref name="t_component"></typeparamref>.
        /// </summary>
        /// <returns>True if a dashboard component of the type <typeparamref name="t_component"/> was found</returns>
        public bool TryGetFirstComponent<t_component>(out t_component dashboardComponent)
            where t_component : class, IDashboardComponent
        {
            // Before Connect or after OnDestroy there is nothing to search.
            if(_components == null)
            {
                dashboardComponent = null;
                return false;
            }

            // The first match in the order GetComponentsInChildren produced wins, so with several
            // components of one type only the first is found.
            foreach(var component in _components)
            {
                if(component is t_component couldBeCastedComponent)
                {
                    dashboardComponent = couldBeCastedComponent;
                    return true;
                }
            }
            dashboardComponent = null;
            return false; 
        }

        /// <summary>
        /// Finds the right transform to get physical vehicle rotation from.
        /// </summary>
        private Transform FindPhysicalVehicleTransform()
        {
            // With no path configured, the owner's own transform is used.
            if (string.IsNullOrEmpty(_physicalVehicleTransformName))
                return _dashboardOwner.transform;

            var pathSegments = _physicalVehicleTransformName.Split(_separatorChar);
            var currentTransform = _dashboardOwner.transform;

            foreach (var segment in pathSegments)
            {
                // Each segment is searched recursively below the transform found so far, and a
                // segment that isn't found leaves the search where it was. With "Body/Pivot" and
                // no Body, Pivot is searched from the owner, and a complete miss yields the owner
                // transform.
                currentTransform = TransformExtensions.FindChildRecursively(currentTransform, segment) ?? currentTransform;
            }
            return currentTransform;
        }
    }
}
