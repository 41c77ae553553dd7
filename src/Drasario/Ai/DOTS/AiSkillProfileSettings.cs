/*
 * Pairs a global skill level with a skill profile id; NULL holds level 0 and id 0 as the empty
 * setting.
 */
namespace Drasario.Ai.DOTS
{
    public struct AiSkillProfileSettings
    {
        public static readonly AiSkillProfileSettings NULL = new AiSkillProfileSettings(0.0f, 0);
            
        public float skillsGlobalLevel;
        public int skillProfileId;

        public AiSkillProfileSettings(float skillLevel, int skillProfileId)
        {
            this.skillsGlobalLevel = skillLevel;
            this.skillProfileId = skillProfileId;
        }
    }
}
