/*
 * Holds up to six rewards an event can grant: one for each podium place, one for participation,
 * one for completing the objective, and one for completing it the first time. Each field is marked
 * optional and may stay null. EventDescription never reads these slots straight from its
 * serialized instance. It first copies them with the copy constructor, then hands the copy by ref
 * to GCU3RewardHelper.EnsureRewardCapNotExceeded. That way the helper can change which reward a
 * slot holds without touching the catalog data.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class CatalogEventRewards
    {
        [DtdSerializeField]
        [OptionalModule]
        [Tooltip("Reward given when finishing in first place in the event")]
        IReward _firstPositionReward;
        [DtdSerializeField]
        [OptionalModule]
        [Tooltip("Reward given when finishing in second place in the event")]
        IReward _secondPositionReward;
        [DtdSerializeField]
        [OptionalModule]
        [Tooltip("Reward given when finishing in third place in the event")]
        IReward _thirdPositionReward;
        [DtdSerializeField]
        [OptionalModule]
        [Tooltip("Reward given when finishing an event without being first, second or third")]
        IReward _participationReward;
        [DtdSerializeField]
        [OptionalModule]
        [Tooltip("Reward given when finishing an event and completing the gamemode objective")]
        IReward _objectiveCompletionReward;
        [DtdSerializeField]
        [OptionalModule]
        [Tooltip("Reward given when finishing an event and completing the gamemode objective for the first time")]
        IReward _firstTimeCompletionReward;

        //////////////////////////////

        public CatalogEventRewards()
        {

        }

        /// <summary>
        /// Shallow copy: each slot points at the same IReward object as in other, so reassigning a
        /// slot on the copy leaves other alone, but changing a reward object affects both. A null
        /// other throws NullReferenceException on the first property read.
        /// </summary>
        public CatalogEventRewards( CatalogEventRewards other)
        {
            _firstPositionReward = other.FirstPositionReward;
            _secondPositionReward = other.SecondPositionReward;
            _thirdPositionReward = other.ThirdPositionReward;
            _participationReward = other.ParticipationReward;
            _objectiveCompletionReward = other.ObjectiveCompletionReward;
            _firstTimeCompletionReward = other.FirstTimeCompletionReward;
        }

        /// <summary>
        /// Any argument may be null. The reward getters on EventDescription skip null slots when
        /// filling a ListReward, so a null here just means that case grants nothing.
        /// </summary>
        public CatalogEventRewards( IReward firstPositionReward
                                  , IReward secondPositionReward
                                  , IReward thirdPositionReward
                                  , IReward participationReward
                                  , IReward objectiveCompletionReward
                                  , IReward firstTimeCompletionReward)
        {
            _firstPositionReward = firstPositionReward;
            _secondPositionReward = secondPositionReward;
            _thirdPositionReward = thirdPositionReward;
            _participationReward = participationReward;
            _objectiveCompletionReward = objectiveCompletionReward;
            _firstTimeCompletionReward = firstTimeCompletionReward;
        }

        //////////////////////////////

        public IReward FirstPositionReward => _firstPositionReward;
        public IReward SecondPositionReward => _secondPositionReward;
        public IReward ThirdPositionReward => _thirdPositionReward;
        public IReward ParticipationReward => _participationReward;
        public IReward ObjectiveCompletionReward => _objectiveCompletionReward;
        public IReward FirstTimeCompletionReward => _firstTimeCompletionReward;
    }
}
