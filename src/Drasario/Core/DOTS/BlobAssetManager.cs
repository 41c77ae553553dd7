/*
 * Owns one BlobAssetDatabase per registrar, keyed by the registrar object. Registering fills a new
 * database, lookups search all databases, and unregistering or clearing disposes them. The
 * dictionary is created in Awake or replaced by RegisterAllRegistarFromDatabaseManagerAsync, so
 * Register, Unregister and lookups need one of these to have run first. Destroying the manager
 * disposes every database.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Unity.Entities;

namespace Drasario.Core.DOTS
{
    public class BlobAssetManager : IGenericManager<BlobAssetManager>
    {
        private Dictionary<IBlobAssetDatabaseRegistrar, BlobAssetDatabase> _blobAssetDatabaseDictionary;
        
        protected override void Awake()
        {
            base.Awake();
            
            // Keeps a dictionary that already exists, so one built before Awake is not replaced.
            if(null == _blobAssetDatabaseDictionary)
            {
                _blobAssetDatabaseDictionary = new Dictionary<IBlobAssetDatabaseRegistrar, BlobAssetDatabase>();
            }
        }

        protected override void OnDestroy()
        {
            Clear();
            base.OnDestroy();
        }

        public void Register(IBlobAssetDatabaseRegistrar blobAssetRegistrar)
        {
            // A registrar already present is ignored, so registering twice neither refills nor
            // replaces its database.
            if(!_blobAssetDatabaseDictionary.ContainsKey(blobAssetRegistrar))
            {
                BlobAssetDatabase blobAssetDatabase = new BlobAssetDatabase();
                // The database is filled before it is stored; if filling throws, nothing is added.
                blobAssetRegistrar.RegisterToDatabase(blobAssetDatabase);
                _blobAssetDatabaseDictionary.Add(blobAssetRegistrar, blobAssetDatabase);
            }
        }
        
        public void Unregister(IBlobAssetDatabaseRegistrar blobAssetRegistrar)
        {
            if(_blobAssetDatabaseDictionary.TryGetValue(blobAssetRegistrar, out BlobAssetDatabase blobAssetDatabase))
            {
                // Order matters: the registrar empties the database while it is still live, then
                // the database is disposed and the entry removed. An unknown registrar is a no-op.
                blobAssetRegistrar.UnregisterFromDatabase(blobAssetDatabase);
                blobAssetDatabase.Dispose();
                _blobAssetDatabaseDictionary.Remove(blobAssetRegistrar);
            }
        }

        public bool TryGetBlobAssetReference<t_BlobAssetType>(BlobifiableInfo blobifiableInfo, out BlobAssetReference<t_BlobAssetType> blobAssetReference) where t_BlobAssetType : unmanaged
        {
            // Databases are searched in dictionary enumeration order and the first match wins; a
            // miss logs an error and returns BlobAssetReference.Null.
            foreach (KeyValuePair<IBlobAssetDatabaseRegistrar, BlobAssetDatabase> pair in _blobAssetDatabaseDictionary)
            {
                if (pair.Value.TryGetBlobAssetReference<t_BlobAssetType>(blobifiableInfo, out blobAssetReference))
                {
                    return true;
                }
            }
            
            IDrasarioLogger.LogError<CoreTags.DOTS>($"Could not find an IBlobifiable with info: {blobifiableInfo.ToString()}. It is not present in the database list.");
            blobAssetReference = BlobAssetReference<t_BlobAssetType>.Null;
            return false;
        }
        
        /// <summary>
        /// The info is built from the given id and sub id.
        /// </summary>
        public bool TryGetBlobAssetReference<t_BlobAssetType>(int blobifiableId, out BlobAssetReference<t_BlobAssetType> blobAssetReference, int blobifiableSubId = 0) where t_BlobAssetType : unmanaged
        {
            // The sub id is 0 when the caller gives only the id.
            BlobifiableInfo blobifiableInfo = BlobifiableInfo.CreateBlobifiableInfo<t_BlobAssetType>(blobifiableId, blobifiableSubId);
            return TryGetBlobAssetReference<t_BlobAssetType>(blobifiableInfo, out blobAssetReference);
        }

        public void Clear()
        {
            if (_blobAssetDatabaseDictionary != null)
            {
                // Every database is disposed before the map is emptied; the map itself stays
                // usable afterwards.
                foreach (KeyValuePair<IBlobAssetDatabaseRegistrar, BlobAssetDatabase> pair in _blobAssetDatabaseDictionary)
                {
                    pair.Value.Dispose();
                }
                _blobAssetDatabaseDictionary.Clear();
            }
        }
        
        public async Task RegisterAllRegistarFromDatabaseManagerAsync(DatabaseManager databaseManager)
        {
            if(_blobAssetDatabaseDictionary != null)
            {
                // Disposes any previous databases before the map is replaced.
                Clear();
            }
            
            _blobAssetDatabaseDictionary = new Dictionary<IBlobAssetDatabaseRegistrar, BlobAssetDatabase>();
            
            int catalogCount = databaseManager.Catalogs.Count;
            for (int catalogIndex = 0; catalogIndex < catalogCount; catalogIndex++)
            {
                ICatalog catalog = databaseManager.Catalogs[catalogIndex];
                // A catalog that is not yet loaded is fully loaded first, one catalog at a time,
                // so its registrar sees complete data.
                if(!catalog.IsCatalogLoaded)
                {
                    await catalog.LoadAsync(ICatalog.LoadingType.Full);
                }
                
                if (catalog is IBlobAssetDatabaseRegistrar databaseRegistrar)
                {
                    Register(databaseRegistrar);
                }
            }
            
            // Scriptable objects are registered after all catalogs, with no loading step.
            int scriptableObjectCount = databaseManager.ScriptableObjectCount;
            for (int scriptableObjectIndex = 0; scriptableObjectIndex < scriptableObjectCount; scriptableObjectIndex++)
            {
                if (databaseManager.GetScriptableObjectAt(scriptableObjectIndex) is IBlobAssetDatabaseRegistrar databaseRegistrar)
                {
                    Register(databaseRegistrar);
                }
            }
        }
    }
}
