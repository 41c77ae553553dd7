/*
 * Reads an input sensor and passes its value through the processing chain defined on its asset.
 * Setup gets the input from the actor's SensorsActorModule. RetrieveValue reads the input once per
 * call and sends the value through ProcessedSensorAsset.ProcessValue.
 */
using Drasario.Common;
using Drasario.GCU3.Sensors.Attributes;
using Drasario.Game.Actor;
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(ProcessedSensorAsset),typeof(ProcessedSensor))]
    public sealed class ProcessedSensor : ISensor
    {
        #region Properties
        #endregion
        
        #region Methods 
        
        public void Dispose()
        {
            _sensorAsset = null;
            _inputSensor = null;
        }

        public void Setup(ISensorAsset sensorAsset, IActor actor)
        {
            _sensorAsset = (ProcessedSensorAsset)sensorAsset;
            
            actor.TryGetFirstModule(out SensorsActorModule sensorsActorModule);
            // Taken from the actor's cache, so the input sensor is shared with every other
            // consumer of the same asset and is set up only once. The input sensor is owned by the
            // module, so Dispose only drops the reference.
            _inputSensor = sensorsActorModule.RetrieveSensor(_sensorAsset.InputSensorAsset);
        }

        public float RetrieveValue()
        {
            float inputValue = _inputSensor.RetrieveValue();
            // The operations are applied again on every call, so the result always follows the
            // input's current value.
            return ProcessedSensorAsset.ProcessValue(in inputValue, _sensorAsset);
        }
        #endregion 
        #region Members
        private ProcessedSensorAsset _sensorAsset  = default;
        private ISensor _inputSensor = default;
        #endregion
    }
}
