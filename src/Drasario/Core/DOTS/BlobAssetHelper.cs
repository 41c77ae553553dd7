/*
 * Shared routines a registrar can use to push one database data set into or out of a blob asset
 * database: first its configuration, then each description in index order. A configuration that
 * does not implement IBlobAssetDatabaseRegistrarElement is skipped silently. A description that
 * does not implement it is logged as an error, and the loop goes on. Unregistering walks the same
 * order as registering.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.DOTS;

namespace Drasario.Core.DOTS
{
    public static class BlobAssetHelper
    {
        public static void RegisterToDatabase(IDatabaseData catalogData, IBlobAssetDatabaseRegistrar registrar, BlobAssetDatabase blobAssetDatabase)
        {
            if(catalogData.GetConfiguration() is IBlobAssetDatabaseRegistrarElement configurationElement)
            {
                configurationElement.RegisterToDatabase(registrar, blobAssetDatabase);
            }
            
            int descriptionCount = catalogData.DescriptionCount;
            for(int descriptionIndex = 0; descriptionIndex < descriptionCount; ++descriptionIndex)
            {
                // Each element registers itself, receiving both the registrar and the target
                // database.
                if(catalogData.GetIDescriptionAt(descriptionIndex) is IBlobAssetDatabaseRegistrarElement registrarElement)
                {
                    registrarElement.RegisterToDatabase(registrar, blobAssetDatabase);
                }
                else
                {
                    // The description is fetched a second time just to build the message.
                    IDrasarioLogger.LogError<CoreTags.DOTS>($"The description {catalogData.GetIDescriptionAt(descriptionIndex).ToString()} does not implement the interface IBlobAssetDatabaseRegistrarElement");
                }
            }
        }
        
        public static void UnregisterFromDatabase(IDatabaseData catalogData, IBlobAssetDatabaseRegistrar registrar, BlobAssetDatabase blobAssetDatabase)
        {
            // Mirrors RegisterToDatabase, so each element gets the same registrar and database it
            // was registered with.
            if(catalogData.GetConfiguration() is IBlobAssetDatabaseRegistrarElement configurationElement)
            {
                configurationElement.UnregisterFromDatabase(registrar, blobAssetDatabase);
            }
            
            int descriptionCount = catalogData.DescriptionCount;
            for(int descriptionIndex = 0; descriptionIndex < descriptionCount; ++descriptionIndex)
            {
                if(catalogData.GetIDescriptionAt(descriptionIndex) is IBlobAssetDatabaseRegistrarElement registrarElement)
                {
                    registrarElement.UnregisterFromDatabase(registrar, blobAssetDatabase);
                }
                else
                {
                    IDrasarioLogger.LogError<CoreTags.DOTS>($"The description {catalogData.GetIDescriptionAt(descriptionIndex).ToString()} does not implement the interface IBlobAssetDatabaseRegistrarElement");
                }
            }
        }                
    }
}
