/*
 * Generic base for catalogs that build a typed data store of descriptions from versioned files. A
 * full load gathers file names for every handled category, deserializes each file into a
 * description, adds it to the data and then calls AllFilesLoaded. An incremental load applies
 * deleted files first and updated files after. The handled categories and the description category
 * are cached in static fields, which C# keeps separate for each closed generic type. Subclasses
 * add categories through PopulateWithHandledFileCategories and can override how loaded or deleted
 * files change the data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Drasario.Common;

namespace Drasario.Core.FileSystem
{
    public abstract class IBuildableCatalog<
    t_catalog,
    t_data,
    t_description> :
    ICatalog
    where t_catalog : ICatalog
    where t_data : IDatabaseData<t_description>, new()
    where t_description : IDescription, new()
    {
        // Fields
        static List<string> _allHandledFileCategories = null;

        /// <summary>
        /// Filled by DescriptionFileCategory and, as a static of a generic class, held separately
        /// for each closed type.
        /// </summary>
        protected static string _descriptionFileCategory = "";

        // Properties
        public t_data Data { get { return _data; } }

        public sealed override List<string> AllHandledFileCategories
        {
            get
            {
                // Built on the first access by any instance of this closed type and then shared by
                // later instances, so PopulateWithHandledFileCategories runs once per type.
                if (_allHandledFileCategories == null)
                {
                    _allHandledFileCategories = new List<string>();
                    PopulateWithHandledFileCategories(ref _allHandledFileCategories);
                }
                return _allHandledFileCategories;
            }
        }

        // Private
        static List<string> SelfHandledFileCategories { get { return new List<string> { DescriptionFileCategory }; } }

        // Static
        public static string DescriptionFileCategory
        {
            get
            {
                if (string.IsNullOrEmpty(_descriptionFileCategory))
                    _descriptionFileCategory = ComputeFileCategory<t_description>();

                return _descriptionFileCategory;
            }
        }

        // Methods
        public static bool TryRetrieveDescription(in UniqueId descriptionUid, out t_description description)
        {
            description = default;

            // An invalid id returns false at once; otherwise the catalog registered under this
            // exact generic type is looked up, and a missing catalog or data also yields false
            // through the null-conditional chain.
            if (descriptionUid != UniqueId.Invalid)
            {
                var dbMan = DatabaseManager.Instance;
                var dbCat = dbMan.GetCatalog<IBuildableCatalog<t_catalog, t_data, t_description>>();
                description = dbCat?.Data?.GetDescription(descriptionUid);
            }
            return (description != null);
        }

        // Events
        public event Action<ICatalog> CatalogLoadedEvent
        {
            add
            {
                // Removing before adding keeps each handler at most once, so subscribing the same
                // delegate twice still calls it once per load.
                _catalogLoadedEvent -= value;
                _catalogLoadedEvent += value;
            }
            remove { _catalogLoadedEvent -= value; }
        }

        private Action<ICatalog> _catalogLoadedEvent;

        // IBuildableCatalog
        private t_data _data = new t_data();

        public sealed override async Task Build(LoadingType loadingType, bool loadExcludedFiles)
        {
            await LoadCatalogOperationAsync(loadingType, loadExcludedFiles);
        }

        public sealed override void Clear()
        {
            base.Clear();

            // Keeps the existing data instance when there is one, so references held elsewhere see
            // it emptied rather than replaced.
            if (_data != null)
                _data.Clear();
            else
                _data = new t_data();
        }

        public sealed override IDatabaseData GetDatabaseData()
        {
            return _data;
        }

        public bool HasDescription()
        {
            if (Data == null || Data.Descriptions.Count == 0)
                return false;

            return true;
        }

        public t_description GetDescription(UniqueId uniqueId)
        {
            if (Data == null) return null;
            return Data.GetDescription(uniqueId);
        }

        public sealed override void SetDatabaseData(IDatabaseData data)
        {
            // The old data gets OnPreRemove before the swap and the new data gets OnPostAdd after
            // it; data of another type casts to null and so gets no OnPostAdd.
            if (_data != null)
                _data.OnPreRemove();

            _data = data as t_data;
            base.SetDatabaseData(data);

            if (_data != null)
                _data.OnPostAdd();
        }

        public sealed override void RaiseLoadedEvent()
        {
            // Base subscribers are notified before handlers of CatalogLoadedEvent.
            base.RaiseLoadedEvent();

            if (_catalogLoadedEvent != null)
                _catalogLoadedEvent(this);
        }

        protected virtual void PopulateWithHandledFileCategories(ref List<string> allHandledFileCategories)
        {
            // Adds only the description category; an override that skips this call leaves that
            // category out of every full and incremental load.
            allHandledFileCategories.AddRange(SelfHandledFileCategories);
        }

        //Can be used to process the fully loaded data in the catalog (e.g. convert UniqueIds to Names).
        //Warning : Can be subject to race condition, so care must be taken to ensure that the callbacks
        //said process are not using data that is yet to be loaded.
        protected virtual async Task AllFilesLoaded(bool loadExcludedFiles) { }

        protected virtual void HandleLoadedFile(IFile loadedFile)
        {
            if (loadedFile != null)
            {
                var desc = DtdTools.Deserialize<t_description>(loadedFile.BytesContent);

                // An existing description with the same UniqueId is removed before the add, so a
                // later file for the same id replaces the earlier one.
                if (_data.HasDescription(desc.UniqueId))
                    _data.RemoveDescription(desc.UniqueId);

                _data.AddDescription(desc);
            }
            else
                Logger.LogError(GetType().Name, "Unable to load the description from file.");
        }

        protected virtual void HandleDeletedFile(MetaFile file)
        {
            // The MetaFile's UniqueId is cast to the catalog's UniqueId type to find the
            // description to remove.
            _data.RemoveDescription((UniqueId)file.UniqueId);
        }

        protected sealed override async Task LoadFilesTask(LoadingType loadingType, bool loadExcludedFiles)
        {
            // Only Full awaits any work; every other loading type runs the incremental pass
            // synchronously.
            if (loadingType == LoadingType.Full)
                await LoadFilesFullTask(loadExcludedFiles);
            else
                LoadFilesIncremental();
        }

        async Task LoadFilesFullTask(bool loadExcludedFiles)
        {
            FileSystemSingleton fileManager = FileSystemSingleton.Instance;

            List<string> filesToLoad = new List<string>();
            foreach (var fileCategory in AllHandledFileCategories)
                filesToLoad.AddRange(fileManager.GetVersionedFilesNameFromCategory(fileCategory, loadExcludedFiles));

            // Files load one at a time in category order, and a null result from GetFileAsync is
            // logged by HandleLoadedFile without stopping the loop.
            for (int i = 0; i < filesToLoad.Count; i++)
                HandleLoadedFile(await fileManager.Local.GetFileAsync(filesToLoad[i], loadExcludedFiles));

            await AllFilesLoaded(loadExcludedFiles);
        }

        void LoadFilesIncremental()
        {
            // Deletions run before updates, so a file that is both deleted and updated in one pass
            // ends with its updated description present.
            DeleteFilesIncremental(GetDeletedFiles());
            UpdateFilesIncremental(GetUpdatedFiles());
        }

        void DeleteFilesIncremental(Dictionary<string, List<MetaFile>> deletedFiles)
        {
            // Only handled categories are walked, so dictionary entries for other categories are
            // ignored.
            foreach (var fileCategory in AllHandledFileCategories)
            {
                List<MetaFile> deleted = null;
                if (deletedFiles.TryGetValue(fileCategory, out deleted))
                {
                    foreach (var metaFile in deleted)
                    {
                        if (DatabaseManager.Instance.DebugMode)
                            Logger.Log(GetType().Name, $"Remove file {metaFile.Name}");

                        HandleDeletedFile(metaFile);
                    }
                }
            }
        }

        void UpdateFilesIncremental(Dictionary<string, HashSet<IFile>> updatedFiles)
        {
            foreach (var fileCategory in AllHandledFileCategories)
            {
                HashSet<IFile> updated = null;
                if (updatedFiles.TryGetValue(fileCategory, out updated))
                {
                    foreach (var newFile in updated)
                    {
                        if (DatabaseManager.Instance.DebugMode)
                            Logger.Log(GetType().Name, $"Update file {newFile.Name}");

                        HandleLoadedFile(newFile);
                    }
                }
            }
        }
    }
}
