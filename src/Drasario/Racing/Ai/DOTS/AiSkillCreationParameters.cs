/*
 * Skill inputs for AI creation: a float global level plus profile and pace ids.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public struct AiSkillCreationParameters
    {
        public float SkillsGlobalLevel;
        public int SkillProfileId;
        public int SkillPaceId;
    }
}
