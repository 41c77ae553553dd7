/*
 * Skill modifier settings blob grouping the braking-point, reaction-time, path-following and
 * safety-distance modifier settings.
 */
namespace Drasario.Ai.DOTS
{
    public struct SkillModifiersBlob
    {
        public BrakingPointSkillModifiersSettings brakingPointSkillModifiersSettings;
        public ReactionTimeSkillModifiersSettings reactionTimeSkillModifiersSettings;
        public PathFollowingSkillModifiersSettings pathFollowingSkillModifiersSettings;
        public SafetyDistanceSkillModifiersSettings safetyDistanceSkillModifiersSettings;
    }
}
