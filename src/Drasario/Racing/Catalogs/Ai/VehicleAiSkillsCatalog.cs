/*
 * Registers and unregisters the blobs built from the AI skills catalog. The shared configuration,
 * which may be absent, goes first, then each profile description. Each description is handed this
 * catalog so its modifier ids can be resolved.
 */
using Drasario.Core.FileSystem;
using Drasario.DOTS;

namespace Drasario.Racing.Catalogs.Ai
{
    public class VehicleAiSkillsCatalog : IConfigurationBuildableCatalog<VehicleAiSkillsCatalog, VehicleAiSkillsCatalogData, VehicleAiSkillsDescription, VehicleAiSkillsConfigurationDescription>, IBlobAssetDatabaseRegistrar
    {
        /// <summary>
        /// 
        /// 
        /// Blobs
        /// 
        /// 
        /// </summary>
        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            var configuration = Data.Configuration;
            configuration?.RegisterToDatabase(blobAssetDatabase);

            for (int i = Data.DescriptionCount, j = 0; j < i; j++)
            {
                Data.GetDescriptionAt(j).RegisterToDatabase(blobAssetDatabase, this);
            }
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            var configuration = Data.Configuration;
            configuration?.UnregisterFromDatabase(blobAssetDatabase);

            for (int i = Data.DescriptionCount, j = 0; j < i; j++)
            {
                // Unregistering follows the same order as registration: configuration, then
                // descriptions.
                Data.GetDescriptionAt(j).UnregisterFromDatabase(blobAssetDatabase, this);
            }
        }
    }
}
