using Drasario.Core;
using Drasario.GCU3.Vehicle;
using System;
using UnityEngine;

#nullable enable

namespace Drasario.GCU3.Catalogs
{
    using Palette = GCU3VehiclePaintPalette;

    /// <summary>
    /// This is an <see cref="IReward"/> to grant a VehiclePaint
    /// </summary>
    [Serializable]
    public sealed class VehiclePaintReward : IReward
    {
        /// <summary>
        /// Unique ID of the <see cref="GCU3VehiclePaintPalette"/>.
        /// </summary>
        public UniqueId VehiclePaintPaletteId => _vehiclePaintPaletteId;

        /// <inheritdoc/>
        public void Accept(IRewardVisitor rewardVisitor)
        {
            rewardVisitor.Visit(this);
        }

        /// <summary>
        /// Stays UniqueId.Invalid until set; the rewarder still passes it on to the save without
        /// checking it.
        /// </summary>
        [Tooltip("Vehicle PaintPalette to reward.")]
        [Serialization.DtdSerializeField]
        [UniqueIdLinker(typeof(Palette))]
        private UniqueId _vehiclePaintPaletteId = UniqueId.Invalid;
    }
}
