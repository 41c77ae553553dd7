using Drasario.GCU3.Currency;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Serialization;
using UnityEngine;

#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// This is an <see cref="IReward"/> to grant a VehicleModel
    /// </summary>
    public sealed class VehicleModelReward : IReward
    {
        /// <summary>
        /// <inheritdoc cref="VehicleConfiguration"/>
        /// </summary>
        public VehicleConfiguration VehicleConfiguration => _vehicleConfiguration;

        /// <summary>
        /// Holds the full configuration, not only an id; the rewarder builds the vehicle save data
        /// from it when visited.
        /// </summary>
        [Tooltip("UniqueId of the vehicle model")]
        [DtdSerializeField]
        private VehicleConfiguration _vehicleConfiguration;

        /// <summary>
        /// Creator for <see cref="VehicleModelReward"/>
        /// </summary>
        /// <param name="vehicleConfiguration"> 
        /// The <see cref="VehicleConfiguration"/> granted by this <see cref="IReward"/> 
        /// </param>
        public VehicleModelReward(VehicleConfiguration vehicleConfiguration)
        {
            _vehicleConfiguration = vehicleConfiguration;
        }

        /// <summary>
        /// Empty constructor of <see cref="VehicleModelReward"/>
        /// </summary>
        public VehicleModelReward()
        {
            // A default configuration keeps the field non-null for the nullable context and for
            // deserialization that fills it afterwards.
            _vehicleConfiguration = new VehicleConfiguration();
        }

        /// <inheritdoc/>
        public void Accept(IRewardVisitor rewardVisitor)
        {
            rewardVisitor.Visit(this);
        }
    }
}
