using Drasario.Core;
using Drasario.GCU3.Game;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    using Vehicle = VehicleDescription;

    /// <summary>
    /// This is an <see cref="IReward"/> to grant staff
    /// </summary>
    public sealed class EngineerReward : IReward
    {
        /// <summary>
        /// Serialized as is; a negative or zero amount makes the rewarder visitor add no engineers,
        /// since its loop runs Amount times.
        /// </summary>
        [Tooltip("Amount of staff gained")]
        [DtdSerializeField]
        private int _amount;

        /// <summary>
        /// Gets the amount of staff gained with this <see cref="IReward"/>
        /// </summary>
        public int Amount => _amount;


        /// <summary>
        /// Creator for <see cref="EngineerReward"/>
        /// </summary>
        /// <param name="amount"> The staff amount </param>
        public EngineerReward(int amount)
        {
            _amount = amount;
        }

        /// <summary>
        /// Empty constructor of <see cref="EngineerReward"/>
        /// </summary>
        public EngineerReward()
        {
            // Zero makes this an empty reward; the cap visitor then drops it from its output,
            // because an adjusted gain of 0 is not positive.
            _amount = 0;
        }

        /// <inheritdoc/>
        public void Accept(IRewardVisitor rewardVisitor)
        {
            rewardVisitor.Visit(this);
        }
    }
}
