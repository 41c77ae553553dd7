using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle.Configuration;
using System.Collections.Generic;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Rewards list.
    /// </summary>
    public sealed class ListReward : IReward
    {
        /// <summary>
        /// The list of <see cref="IReward"/>
        /// </summary>
        public List<IReward> Rewards => _rewards;

        [UnityEngine.Tooltip("List of IRewards")]
        [Serialization.DtdSerializeField]
        private List<IReward> _rewards = new List<IReward>();

        /// <summary>
        /// Creator for <see cref="ListReward"/>
        /// </summary>
        /// <param name="rewardList"> The list of <see cref="IReward"/> </param>
        public ListReward(List<IReward> rewardList)
        {
            // The given list is stored, not copied, so later changes by the caller show up in this
            // reward; a null list makes every visitor's foreach throw.
            _rewards = rewardList;
        }

        /// <summary>
        /// Empty constructor of <see cref="ListReward"/>
        /// </summary>
        public ListReward()
        {
            // Starts empty so visitors can iterate and Add without a null check; an empty list
            // grants nothing.
            _rewards = new List<IReward>();
        }

        /// <inheritdoc/>
        public void Accept(IRewardVisitor rewardVisitor)
        {
            rewardVisitor.Visit(this);
        }
    }
}
