// The AI skills catalog's data in Database.db: one skills description, the default that the configuration names.
using static Drasario.Player.DatabaseFile;

namespace Drasario.Player
{
    public static class AiData
    {
        public const int Configuration = 7000, DefaultSkills = 7001, Settings = 7101;

        public static Fields SkillsData() => CatalogData(
            new[] { Description("Drasario.Racing.Catalogs.Ai.VehicleAiSkillsDescription", ("_uniqueId", DefaultSkills), ("_name", "Default")) },
            Description("Drasario.Racing.Catalogs.Ai.VehicleAiSkillsConfigurationDescription", ("_uniqueId", Configuration), ("_defaultSkillProfileId", DefaultSkills)));
    }
}
