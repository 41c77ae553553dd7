/*
 * Boot step that hands each catalog, then each database scriptable object, that implements
 * IBlobAssetDatabaseRegistrar to the BlobAssetManager, which builds one blob asset database per
 * registrar. Unlike the manager's RegisterAllRegistarFromDatabaseManagerAsync, this step loads no
 * catalogs, so a catalog is registered in whatever loading state it is in.
 */
using System.Threading.Tasks;
using Drasario.Core.Boot;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.DOTS;

namespace Drasario.Core.DOTS
{
    public class BlobAssetBootStep : IBootStep
    {
        public BlobAssetBootStep() : base("BlobAssetBootStep")
        {
        }

        protected override async Task InternalProcess()
        {
            BlobAssetManager blobAssetManager = BlobAssetManager.Instance;
            DatabaseManager databaseManager = DatabaseManager.Instance;
            
            // Registering catalogs
            int catalogCount = databaseManager.Catalogs.Count;
            for(int catalogIndex = 0 ; catalogIndex < catalogCount; ++catalogIndex)
            {
                if(databaseManager.Catalogs[catalogIndex] is IBlobAssetDatabaseRegistrar blobRegistrar)
                {
                    blobAssetManager.Register(blobRegistrar);
                }
            }
                
            // Registering scriptable objects
            int scriptableObjectCount = databaseManager.ScriptableObjectCount;
            for(int scriptableObjectIndex = 0 ; scriptableObjectIndex < scriptableObjectCount; ++scriptableObjectIndex)
            {
                if(databaseManager.GetScriptableObjectAt(scriptableObjectIndex) is IBlobAssetDatabaseRegistrar blobRegistrar)
                {
                    blobAssetManager.Register(blobRegistrar);
                }
            }
            // The only await, so the step finishes asynchronously after all registrations.
            await Task.Yield();
        }
    }
}
