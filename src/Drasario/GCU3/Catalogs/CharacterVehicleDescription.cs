using Drasario.Core;
using Drasario.GCU3.AI;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
	public sealed class CharacterVehicleDescription : IUnique
	{
		[DtdSerializeField, UnityEngine.HideInInspector]
		private UniqueId _uniqueId = UniqueId.NeedsRegistration;  // new AI created need to be registered by the developer
		[DtdSerializeField]
		private string _name = string.Empty;
		[DtdSerializeField]
		private VehicleConfiguration _vehicleConfiguration = new VehicleConfiguration();
		[DtdSerializeField]
		private GCU3IAParameters _iAParameters = new GCU3IAParameters();               // AI parameters

		public UniqueId UniqueId => _uniqueId;
		public string Name => _name;
		public VehicleConfiguration VehicleConfiguration => _vehicleConfiguration;
		public GCU3IAParameters IAParameters => _iAParameters;

		/// <returns>the AI name + id. Used in editor.</returns>
		public override string ToString()
		{
			// Example output: the vehicle name followed by its id in parentheses.
			return $"{_name} ({_uniqueId})";
		}
	}
}
