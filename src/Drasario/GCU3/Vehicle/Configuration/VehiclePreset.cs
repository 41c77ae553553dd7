/*
 * An asset that wraps one VehicleConfiguration, exposes its model id and turns it into vehicle
 * save data.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.GCU3.Vehicle.Configuration
{
    [UseVisualElements]
    public sealed class VehiclePreset : ScriptableObject
    {
        /// <summary>
        /// Invalid when no configuration is assigned.
        /// </summary>
        public UniqueId ModelUniqueId => _configuration?.ModelUniqueId ?? UniqueId.Invalid;

        [SerializeField]
        private VehicleConfiguration _configuration;

        public GCU3VehicleSaveData GenerateVehicleSaveData()
        {
            // A missing configuration is logged as an error and yields null, so callers receive
            // null instead of save data.
            if (_configuration == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"Trying to generate VehicleSaveData from null Configuration");
                return null;
            }

            return _configuration.GenerateVehicleSaveData();
        }
    }
}
