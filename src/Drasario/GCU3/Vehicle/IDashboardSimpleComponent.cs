/*
 * Abstract base for dashboard components that read one sensor: Initialize keeps the director and
 * asks it for the sensor matching the serialized asset, which subclasses then read through Sensor.
 */
using Drasario.GCU3.Sensors;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    [HelpURL("https://wiki.example/wiki/spaces/EN/pages/2696904705/Dynamic+Dashboards#Dashboard-Components")]
    public abstract class IDashboardSimpleComponent : MonoBehaviour, IDashboardComponent
    {
        [SerializeField] private ScriptableSensorAsset _sensorAsset;
        private DashboardDirector _director;
        private ISensor _sensor;

        public virtual bool HasUpdate => true;
        protected DashboardDirector Director => _director;
        protected ISensor Sensor => _sensor;


        // ########################################
        // Methods
        // ########################################
        #region Methods

        public virtual void Dispose()
        {
            _director = null;
            _sensor = null;
        }

        public virtual void Initialize(DashboardDirector director)
        {
            _director = director;

            // Without an asset only an error is logged and Sensor stays null; it is also null when
            // the owner has no sensors module. Overrides that skip the base call leave Director
            // and Sensor unset.
            if(_sensorAsset != null)
                _sensor = _director.RetrieveSensor(_sensorAsset);
            else
                Common.IDrasarioLogger.LogError<GCU3Tags.Vehicle>($"Vehicle {_director.DashboardOwner}" +
                    $" has a connected {GetType().Name}" +
                    $" with no selected {nameof(_sensorAsset)}. It shall not work.");
        }

        public virtual void OnUpdate(float deltaTime)
        {
        }
        #endregion
    }
}
