/*
 * Computes vehicle statistics by queuing a telemetry generation request for a vehicle's dynamics
 * data. It then combines the result with the mass computed for the given settings. The two
 * overloads that take a description pick the Normal dynamics mode and forward to the DynamicsData
 * overload, which does the work.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Racing.Catalogs;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;

namespace Drasario.Racing.Vehicle.Statistics
{
	public static class VehicleStatisticsHelper
	{
		/// <summary>
		/// The settings are built from a single level value before forwarding.
		/// </summary>
		public static async Task<VehicleStatisticsData> ComputeStatisticsAsync(VehiclePhysicsDescription vehiclePhysicsDescription, float dynamicsLevel)
		{
			var dynamicsData = vehiclePhysicsDescription
				.GetDynamicsDataDynamicsMode(VehiclePhysicsDescription.DynamicsMode.Normal)
				.DynamicsData;

			DynamicSettings settings = new DynamicSettings(dynamicsLevel);
			return await ComputeStatisticsAsync(dynamicsData, settings);
		}

		public static async Task<VehicleStatisticsData> ComputeStatisticsAsync(VehiclePhysicsDescription vehiclePhysicsDescription, DynamicSettings settings)
		{
			var data = vehiclePhysicsDescription.GetDynamicsDataDynamicsMode(VehiclePhysicsDescription.DynamicsMode.Normal);
			return await ComputeStatisticsAsync(data.DynamicsData, settings);
		}

		public static async Task<VehicleStatisticsData> ComputeStatisticsAsync(DynamicsData dynamicsData, DynamicSettings settings)
		{
			// The curve radii and the burn start flag come from the shared telemetry configuration
			// asset.
			TelemetryConfigurationSingleton config = SingletonScriptableObject<TelemetryConfigurationSingleton>.Instance;
			Task<TelemetryGenerationComponent> telemetryRequestTask = TelemetryGenerationJob.AddRequest(dynamicsData, settings, config.SharpCurveRadius, config.MediumCurveRadius, config.WideCurveRadius, config.StartWithBurn, 0f);

			await telemetryRequestTask;

			// The task has completed after the await, so Result returns without blocking.
			TelemetryGenerationComponent telemetryDataHolder = telemetryRequestTask.Result;
			float vehicleMass = dynamicsData.ComputeMass(settings.MassLevel);

			return new VehicleStatisticsData(telemetryDataHolder, vehicleMass);
		}
	}
}
