/*
 * Wraps a vehicle's save data and characteristic computation data to produce its statistics on
 * demand. The physics description is looked up once, at construction. Each ComputeStatisticsAsync
 * call takes the Normal dynamics mode's data and freshly built settings, then awaits
 * VehicleStatisticsHelper for the result.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Characteristics;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;

namespace Drasario.Racing.Vehicle.Statistics
{
	public class VehicleStatistics : IVehicleStatistics
	{
		public VehicleSaveData SaveData => _saveData;
		public IVehicleCharacteristicsComputationData CharacteristicsComputationData => _computationData;

		private VehicleSaveData _saveData;
		private IVehicleCharacteristicsComputationData _computationData;

		private VehiclePhysicsDescription _physicsDescription;

		public VehicleStatistics(VehicleSaveData vehicleSaveData, IVehicleCharacteristicsComputationData computationData)
		{
			_saveData = vehicleSaveData;
			_computationData = computationData;

			_physicsDescription = _saveData.FindVehiclePhysicsDescription();
			// A missing description is only logged, and ComputeStatisticsAsync then returns null
			// instead of computing.
			if (_physicsDescription == null)
			{
				IDrasarioLogger.LogError<RacingTags.Vehicle>("Statistics' computing is being asked for Vehicle " + _saveData + ", but no PhysicsDescription was found. Please check.");
			}
		}

		/// <summary>
		/// After Delete the physics description is null, so ComputeStatisticsAsync returns null
		/// rather than using the cleared fields.
		/// </summary>
		public virtual void Delete()
		{
			_saveData = null;
			_physicsDescription = null;
			_computationData = null;
		}

		public virtual async Task<VehicleStatisticsData> ComputeStatisticsAsync(object parameters = null)
		{
			if (_physicsDescription == null)
			{
				return null;
			}

			DynamicsData dynamicsData =
				_physicsDescription.GetDynamicsDataDynamicsMode(VehiclePhysicsDescription.DynamicsMode.Normal)
				                   .DynamicsData;
			DynamicSettings settings = _computationData.ConstructDynamicSettings();
			
			VehicleStatisticsData vehicleStatisticsData = await VehicleStatisticsHelper.ComputeStatisticsAsync(dynamicsData ,settings);
			return vehicleStatisticsData;
		}
		
		public virtual void Write(SerializationWriter writer)
		{
		}

		public virtual void Read(SerializationReader reader)
		{
		}
	}
}
