using Drasario.Core;
using Drasario.Racing.Catalogs;
using System;
using UnityEngine;


#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// This is an <see cref="IReward"/> to grant a VehiclePart
    /// </summary>
    [Serializable]
    public sealed class VehiclePartReward : IReward
    {
        /// <summary>
        /// Unique ID of the <see cref="VehiclePart"/>.
        /// </summary>
        public UniqueId VehiclePartId => _vehiclePartId;

        /// <inheritdoc/>
        public void Accept(IRewardVisitor rewardVisitor)
        {
            rewardVisitor.Visit(this);
        }

        /// <summary>
        /// Defaults to UniqueId.Invalid; the rewarder then finds no part in the vehicle catalog,
        /// logs an error and grants nothing.
        /// </summary>
        [Tooltip("Vehicle Part to reward.")]
        [Serialization.DtdSerializeField]
        [UniqueIdLinker(typeof(VehiclePart))]
        private UniqueId _vehiclePartId = UniqueId.Invalid;
    }
}
