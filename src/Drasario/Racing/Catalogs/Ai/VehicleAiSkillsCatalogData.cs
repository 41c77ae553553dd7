/*
 * Lookup surface for the AI skills catalog. Modifier, skill and pace queries go straight to the
 * configuration, while profiles are found by scanning the descriptions.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs.Ai
{
    public class VehicleAiSkillsCatalogData : IConfigurationDatabaseData<VehicleAiSkillsDescription, VehicleAiSkillsConfigurationDescription, VehicleAiSkillsCatalog>
    {
        public IAiSkillModifier GetSkillModifier(UniqueId skillModifierId)
        {
            // Configuration is used without a null check, so these lookups need a configuration to
            // be present.
            return Configuration.GetSkillModifier(skillModifierId);
        }

        public int GetSkillModifiersCount()
        {
            return Configuration.GetSkillModifiersCount();
        }

        public IAiSkillModifier GetSkillModifierFromIndex(int skillModifierIndex)
        {
            return Configuration.GetSkillModifierAt(skillModifierIndex);
        }

        public AiSkill GetSkill(UniqueId skillId)
        {
            return Configuration.GetSkill(skillId);
        }

        public AiSkillPace GetSkillPace(UniqueId skillPaceId)
        {
            return Configuration.GetSkillPace(skillPaceId);
        }

        public AiSkillsProfile GetAiSkillsProfile(UniqueId profileId)
        {
            // Linear scan that returns the first description whose profile id matches, or null.
            for (int i = DescriptionCount, j = 0; j < i; j++)
            {
                if (Descriptions[j].Profile.UniqueId == profileId)
                {
                    return Descriptions[j].Profile;
                }
            }

            return null;
        }
    }
}
