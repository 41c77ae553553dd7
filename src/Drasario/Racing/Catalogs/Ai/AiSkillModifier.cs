/*
 * Base class for AI skill modifiers. It gives each modifier a serialized id, starting as
 * NeedsRegistration, and a ToString that returns the runtime type name. The subclasses below add
 * no members, so they differ only by type, and ToString yields, for example,
 * "BrakingPointVelocityModifier".
 */
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public abstract class IAiSkillModifier : IUnique
    {
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;

        public UniqueId UniqueId => _uniqueId;

        public override string ToString()
        {
            return GetType().Name;
        }
    }

    public class BrakingPointVelocityModifier : IAiSkillModifier
    {
    }

    public class BrakingPointCurvatureRadiusModifier : IAiSkillModifier
    {
    }

    public class ControlsReactionTimeModifier : IAiSkillModifier
    {
    }

    public class PathFollowingVelocityModifier : IAiSkillModifier
    {
    }

    public class SafetyLateralDistanceModifier : IAiSkillModifier
    {
    }

    public class SafetyNoseToTailDistanceModifier : IAiSkillModifier
    {
    }
    
    public class MaxTtcToStartOvertakingModifier : IAiSkillModifier
    {
    }
}
