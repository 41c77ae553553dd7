using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Save;
using Drasario.Racing.Vehicle.Statistics;
using Drasario.Vehicle.DOTS;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// Singleton that computes a vehicle's PI from a telemetry run and shares one in-flight task
    /// per save data, so concurrent callers for the same data await the same computation.
    /// </summary>
    [StaticConstructorAttribute]
    public sealed class GCU3PIComputingSingleton : TrueSingleton<GCU3PIComputingSingleton>
    {
        #region Attributes
        /// <summary>
        /// Keyed by the save data instance; an entry lives only while its computation is running
        /// and is removed once it completes.
        /// </summary>
        private Dictionary<GCU3VehicleSaveData, Task<float>> _currentComputings = new Dictionary<GCU3VehicleSaveData, Task<float>>();
        #endregion Attributes

        #region Public methods
        /// <summary>
        /// Return the actual PI if >0 else compute it then return it
        /// </summary>
        /// <param name="vehicleSaveData">The data to compute</param> 
        /// <param name="forceComputing">The computing is forced (for the kit tool, racing manager may need the previous value..)</param> 
        public async Task<float> ComputePiFromVehicleSaveData(GCU3VehicleSaveData vehicleSaveData, bool forceComputing = false)
        {
            //If forced, we need to compute (used by the kit tool)
            if (!forceComputing)
            {
                //Or if the actual pi is valid we return it (not 0)
                if (vehicleSaveData.PI > 0)
                    return vehicleSaveData.PI;
            }

            //Wait for the current computing, just in case already a computing in progress (kit tool equip)
            if (_currentComputings.TryGetValue(vehicleSaveData, out Task<float> currentComputing))
                return await currentComputing;

            //We need to compute the PI
            return await ComputePI(vehicleSaveData);
        }
        #endregion Public methods

        #region Private methods
        /// <summary>
        /// Registers the task before awaiting so that callers arriving meanwhile find it in the
        /// dictionary and await it instead of starting a second run.
        /// </summary>
        private async Task<float> ComputePI(GCU3VehicleSaveData vehicleSaveData)
        {
            //Set a new computing for the data
            Task<float> newComputing = ComputePIFromVehicleSaveDataAsync(vehicleSaveData);

            //Store the computing
            _currentComputings.Add(vehicleSaveData, newComputing);

            try
            {
                //Await
                await newComputing;
            }
            finally
            {
                //Remove the computing
                _currentComputings.Remove(vehicleSaveData);
            }

            //Get the result
            var newPi = newComputing.Result;

            // If the computation throws, the entry is still removed before the exception propagates,
            // so later callers for the same data start a new computation.
            return newPi;
        }

        /// <summary>
        /// Runs a telemetry request on the vehicle's standard dynamics mode with the configured
        /// curve radii, then turns the telemetry result into a PI through the statistics
        /// configuration.
        /// </summary>
        private async Task<float> ComputePIFromVehicleSaveDataAsync(GCU3VehicleSaveData vehicleSaveData)
        {
            //Get vehicle stats config
            var vehicleStatisticsConfiguration = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<IVehicleStatisticsConfiguration>();

            //Get the telemetry configuration
            TelemetryConfigurationSingleton telemetryConfiguration = SingletonScriptableObject<TelemetryConfigurationSingleton>.Instance;

            var vehicleDescription = vehicleSaveData.FindVehiclePhysicsDescription();
            // Without a physics description there is no way to simulate, so 0 is returned; 0 is
            // also the value the public method treats as "not yet computed".
            if (vehicleDescription == null)                          
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>($"There is no physics for this vehicle [{vehicleSaveData}]");
                return 0.0f;
            }

            //Create the dynamic computation data from vehicle save data
            GCU3VehicleCharacteristicsComputationData gcu3VehicleCharacteristicsComputationData = new GCU3VehicleCharacteristicsComputationData(vehicleSaveData);

            //Get the dynamic mode standard
            var dynamicMode = vehicleDescription.GetDynamicsDataDynamicsMode(VehiclePhysicsDescription.DynamicsMode.Standard);

            //Create the settings                  
            var dynamicSettings = gcu3VehicleCharacteristicsComputationData.ConstructDynamicSettings(null);

            //Make a telemetry request
            var telemetryTask = TelemetryGenerationJob.AddRequest(dynamicMode.DynamicsData, dynamicSettings, telemetryConfiguration.SharpCurveRadius, telemetryConfiguration.MediumCurveRadius, telemetryConfiguration.WideCurveRadius, telemetryConfiguration.StartWithBurn, 0f);

            //Wait for the computing
            await telemetryTask;

            // Three slots pre-filled with -1, passed by reference to ComputePI, which may write
            // per-category values into them.
            List<float> piArray = new List<float> { -1.0f, -1.0f, -1.0f };

            //Compute pi thanks to telemetry result
            return vehicleStatisticsConfiguration.ComputePI(telemetryTask.Result, ref piArray); ;
        }
        #endregion Private methods
    }
}
