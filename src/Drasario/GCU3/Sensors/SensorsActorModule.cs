/*
 * Caches one sensor per sensor asset for a single actor. The first request for an asset creates
 * the sensor through the factory, sets it up with the actor, and stores it, and later requests
 * return that same instance. Delete disposes every cached sensor and empties the cache.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Factory;

namespace Drasario.GCU3.Sensors
{
    public sealed class SensorsActorModule : IActorModule, IDeletable
    {
        #region Members

        /// <summary>
        /// Keyed by the asset object, so two separate assets with identical settings get separate
        /// sensors.
        /// </summary>
        private Dictionary<ISensorAsset, ISensor> _sensors;
        private IActor _actor;
        
        #endregion Members: fields and properties,..

        #region Methods
        
        /// <summary>
        /// Private, so the module can only be built with the actor its sensors are set up against.
        /// </summary>
        private SensorsActorModule() { }

        public SensorsActorModule(IActor actor)
        {
            _actor = actor;

            _sensors = new Dictionary<ISensorAsset, ISensor>();
        }

        public void Delete()
        {
            if (_sensors != null)
            {
                foreach (KeyValuePair<ISensorAsset, ISensor> keyValuePair in _sensors)
                {
                    keyValuePair.Value.Dispose();
                }
            
                _sensors.Clear();
            }

            _actor = null;
        }

        /// <summary>
        /// Sensors such as ProcessedSensor call back into this method from their own Setup. Their
        /// input sensors are therefore created and cached first.
        /// </summary>
        public ISensor RetrieveSensor(ISensorAsset sensorAsset)
        {
            if (!_sensors.TryGetValue(sensorAsset, out ISensor sensor))
            {
                sensor = Drasario.GCU3.Factory.IFactory<ISensorAsset, ISensor>.Create(sensorAsset);
                // Setup runs before the sensor is added, so if it throws, nothing is cached and
                // the next request tries again.
                sensor.Setup(sensorAsset, _actor);

                _sensors.Add(sensorAsset, sensor);
            }

            return sensor;
        }
        
        public void Activate() { }
        public void Deactivate() { }
        
        /// <summary>
        /// Does nothing
        /// </summary>
        /// <param name="addedModule"></param>
        public void OnModuleAdded(IActorModule addedModule) { }

        /// <summary>
        /// Does nothing
        /// </summary>
        public void OnModuleAttached() { }

        /// <summary>
        /// Does nothing
        /// </summary>
        public void OnModuleDetached() { }

        /// <summary>
        /// Does nothing
        /// </summary>
        /// <param name="removedModule"></param>
        public void OnModuleRemoved(IActorModule removedModule) { }	
        
        #endregion //Methods Public / Protected
    }
}
