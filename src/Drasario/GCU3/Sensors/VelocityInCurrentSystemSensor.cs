/*
 * Reports velocity in the unit system the player currently has selected, by forwarding to a metric
 * or an imperial velocity sensor. Setup reads the current system from the accessibility save data
 * and subscribes to its change event, so later changes switch the output right away. Both inner
 * sensors are created directly through the factory, so they are private to this sensor and not
 * part of the actor's sensor cache. Dispose removes the subscription.
 */
using Drasario.GCU3.Factory;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.Sensors.Attributes;
using Drasario.Game.Actor;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(VelocityInCurrentSystemSensorAsset), typeof(VelocityInCurrentSystemSensor))]
    public sealed class VelocityInCurrentSystemSensor : IVehicleDynamicsSensor<VelocityInCurrentSystemSensorAsset>
    {
        #region Members
        private GCU3AccessibilitySaveData _accessibilitySaveData = default;
        private GCU3UnitSystem _currentSystem = default;
        private ISensor _metricSensor;
        private ISensor _imperialSensor;
        #endregion
        #region Methods 

        public override void Dispose()
        {
            // This check lets Dispose run safely before Setup or a second time without a null
            // dereference.
            if (_accessibilitySaveData != null)
            {
                _accessibilitySaveData.UnitSystemModified -= OnUnitSystemModified;
                _accessibilitySaveData = null;
            }
            base.Dispose();
        }
        
        public override void Setup(ISensorAsset sensorAsset, IActor actor)
        {
            base.Setup(sensorAsset, actor);
        
            _accessibilitySaveData = TrueSingleton<GCU3SaveStrategy>.Instance
                .GetModule<GCU3OptionsSaveModule>().OptionsSaveData.AccessibilitySaveData;
            // The handler is subscribed before the current value is read, so a change between the
            // two steps cannot be missed.
            _accessibilitySaveData.UnitSystemModified += OnUnitSystemModified;
            
            _currentSystem = _accessibilitySaveData.CurrentUnitSystem;

            // The inner sensors are built only when the matching asset is assigned; a missing one
            // leaves its field null.
            if (sensorAsset is VelocityInCurrentSystemSensorAsset velocitySensorAsset)
            {
                if (velocitySensorAsset.MetricSensorAsset != null)
                {
                    // Created with the factory instead of the actor module, so this instance is
                    // not shared with other consumers of the same asset.
                    _metricSensor = IFactory<ISensorAsset, ISensor>.Create(velocitySensorAsset.MetricSensorAsset);
                    _metricSensor.Setup(velocitySensorAsset.MetricSensorAsset, actor);
                }
                
                if (velocitySensorAsset.ImperialSensorAsset != null)
                {
                    _imperialSensor = IFactory<ISensorAsset, ISensor>.Create(velocitySensorAsset.ImperialSensorAsset);
                    _imperialSensor.Setup(velocitySensorAsset.ImperialSensorAsset, actor);
                }
            }
        }
        
        public override float RetrieveValue()
        {
            if (_currentSystem == GCU3UnitSystem.Metric && _metricSensor != null)
            {
                return _metricSensor.RetrieveValue();
            }
            if (_currentSystem == GCU3UnitSystem.Imperial && _imperialSensor != null)
            {
                return _imperialSensor.RetrieveValue();
            }
            // Returns 0 when the selected system has no configured inner sensor, for example
            // Imperial with no imperial asset assigned.
            return 0f;
        }

        private void OnUnitSystemModified(GCU3UnitSystem newUnitSystem)
        {
            // Only the stored system changes here; both inner sensors already exist, so switching
            // costs nothing.
            _currentSystem = newUnitSystem;
        }
        #endregion 
    }
}
