using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Structures catalog object.
    /// Reads the structure catalog file (sc.dtd)
    /// containing informations about structure we can use in game.
    /// Responsible for communication between the Editor and the Game.
    /// </summary>
    public class StructureCatalog : ICatalog
    {
        /// <summary>
        /// One material entry: its key, the resource path it loads from and a UV factor; the loaded
        /// material is cached and never serialized.
        /// </summary>
        [Serializable]
        public class StructureMaterial
        {
            [SerializeField, HideInInspector]
            private int _materialKey;
            [SerializeField, HideInInspector]
            private string _materialRscPath = string.Empty;
            [SerializeField, HideInInspector]
            private float _uvFactor = 1.0f;

            private Material _instanciedMaterial = null;

            public int Key { get => _materialKey; set => _materialKey = value; }
            public string MaterialRscPath { get => _materialRscPath; set => _materialRscPath = value; }
            public float UVFactor { get => _uvFactor; set => _uvFactor = value; }

            [HideInInspector]
            public Material InstanciedMaterial => _instanciedMaterial;

            /// <summary>
            /// Class constructor.
            /// </summary>
            /// <param name="key">The key of the material</param>
            public StructureMaterial(int key)
            {
                _materialKey = key;
            }

            /// <summary>
            /// Loads the material in memory and assign it in _instanciedMaterial
            /// </summary>
            public void LoadMaterial()
            {
                // Loads at most once; a second call reuses the cached material. If the path
                // matches no Material, the cache stays null and the next call tries again.
                if (_instanciedMaterial == null)
                {
                    _instanciedMaterial = Resources.Load(_materialRscPath) as Material;
                }
            }

            /// <summary>
            /// Destroys the material in memory.
            /// </summary>
            public void DestroyMaterial()
            {
                if (_instanciedMaterial != null)
                {
                    // Unloads the shared asset, so any renderer still using this material loses
                    // it.
                    Resources.UnloadAsset(_instanciedMaterial);
                    _instanciedMaterial = null;
                }
            }
        }

        //------------------------------------------------------------------------
        // Public Members
        //------------------------------------------------------------------------
        #region Public Members

        [SerializeField, HideInInspector]
        List<StructureMaterial> _materials = new List<StructureMaterial>();
        /// <summary>
        /// Counter for handing out material keys; it is serialized with the list so keys stay
        /// stable across sessions.
        /// </summary>
        [SerializeField, HideInInspector]
        int _materialUID = 0;

        /// <summary>
        /// Gets the materials list.
        /// </summary>
        public List<StructureMaterial> Materials
        {
            get { return this._materials; }
        }

        /// <summary>
        /// Gets or sets the material UID.
        /// </summary>
        public int MaterialUID
        {
            get => _materialUID;
            set => _materialUID = value;
        }

        /// <summary>
        /// Access the floor descriptions dictionary
        /// </summary>
        public Dictionary<UniqueId, FloorDescription> FloorDescriptions => _data.FloorDescriptions;

        /// <summary>
        /// Access the theme descriptions dictionary
        /// </summary>
        public Dictionary<UniqueId, ThemeDescription> ThemeDescriptions => _data.ThemeDescriptions;

        #endregion // Public Members

        /// <summary>
        /// Call to build the catalog without waiting for other managers
        /// Technically the same as BaseSceneSingleton.Instance.RequestCatalog(MyCatalog,ICatalog.LoadingType.AsyncFromFiles);
        /// </summary>
        /// <param name="loadedEvent">The success/fail callback of the catalog loading</param>
        public void SelfBuild(Action<ICatalog> loadedEvent, ICatalog.LoadingType loadingType, bool loadExcludedFiles)
        {
            // Subscribes before the load starts, so a load that ends at once still reaches the
            // callback. The builder's event drops duplicate subscriptions.
            StructureCatalogBuilder.CatalogLoadedEvent += loadedEvent;
            StructureCatalogBuilder.LoadCatalogFromFiles(this, loadingType, loadExcludedFiles);
        }

        /// <summary>
        /// Creates a loading operation for this catalog. The operation will be finished only when the catalog generation has succeeded or has failed.
        /// </summary>
        /// <param name="loadedEvent">The success/fail callback of the catalog loading</param>
        public IAsyncOperation CreateLoadingOperation(Action<ICatalog> loadedEvent, ICatalog.LoadingType loadingType)
        {
            // Same callback rule as SelfBuild; the callback runs once when the builder raises the
            // event, then is cleared.
            StructureCatalogBuilder.CatalogLoadedEvent += loadedEvent;
            return StructureCatalogBuilder.CreateCatalogLoadingOperation(this, loadingType);
        }

        /// <summary>
        /// Get the Database data of the catalog
        /// </summary>
        public override IDatabaseData GetDatabaseData()
        {
            return _data;
        }

        /// <summary>
        /// Set the Database data of the catalog
        /// </summary>
        /// <param name="data">The Database data of the catalog</param>
        public override void SetDatabaseData(IDatabaseData data)
        {
            // A data object of another type leaves _data null, and every description lookup then
            // throws.
            _data = data as StructureCatalogData;
        }

        /// <summary>
        /// To call when the loading is finished to raise the loaded event.
        /// </summary>
        public override void RaiseLoadedEvent()
        {
            // Themes must be linked to their floors before listeners are told, so that a listener
            // sees each FloorDescription already set.
            foreach (ThemeDescription description in ThemeDescriptions.Values)
            {
                description._CatalogLoaded(this);
            }

            StructureCatalogBuilder.RaiseCatalogLoadedEvent(this);
        }

        /// <summary>
        /// Search for a structure material from its UID.
        /// </summary>
        /// <param name="materialKey">The material's key.</param>
        /// <returns>The material.</returns>
        public StructureMaterial FindStructureMaterialByUID(int materialKey)
        {
            // Returns null when no material has this key; the first match wins if keys repeat.
            return Materials.Find(mat => { return mat.Key == materialKey; });
        }

        /// <summary>
        /// Removes the material from the materials list.
        /// </summary>
        /// <param name="materialKey"></param>
        public void RemoveMaterial(int materialKey)
        {
            // Removing an unknown key does nothing.
            StructureMaterial material = Materials.Find(mat => { return mat.Key == materialKey; });
            if (material != null)
            {
                Materials.Remove(material);

                // Floors that used the removed material are reset to int.MaxValue, the value this
                // catalog treats as "no material", so no floor keeps a dangling key.
                foreach (FloorDescription description in FloorDescriptions.Values)
                {
                    if (description.MaterialKey == materialKey)
                    {
                        description.MaterialKey = int.MaxValue;
                    }
                }
            }
        }

        /// <summary>
        /// Does the floor descriptions dictionarty contain the unique Id of a floor description
        /// </summary>
        /// <param name="uniqueID">the unique ID of a floor description</param>
        /// <returns>is the floor description in the dictionary</returns>
        public bool ContainsFloorDescription(UniqueId uniqueID)
        {
            return FloorDescriptions.ContainsKey(uniqueID);
        }

        /// <summary>
        /// Find the floor description from it's uniqueID
        /// </summary>
        /// <param name="uniqueID">The unique ID of a floor description</param>
        /// <returns>The description of the floor</returns>
        public FloorDescription FindFloorDescription(UniqueId uniqueID)
        {
            // Throws KeyNotFoundException for an unknown id; call ContainsFloorDescription first.
            return FloorDescriptions[uniqueID];
        }


        /// <summary>
        /// Add a floor description to the database and replace it if there are already one with the same ID
        /// </summary>
        /// <param name="uid">the unique ID of the floor description (key of the dictionary)</param>
        /// <param name="description">the floor description (value of the dictionary)</param>
        public void AddFloorDescription(UniqueId uid, FloorDescription description)
        {
            // if description.MaterialKey isn't in Materials list => MaterialKey = int.MaxValue
            if (description.MaterialKey != int.MaxValue &&
                Materials.Find(mat => mat.Key == description.MaterialKey) == null)
            {
                // A key that matches no material is stored as int.MaxValue, the "no material"
                // value. This changes the caller's description object itself.
                description.MaterialKey = int.MaxValue;
            }

            // Adding an existing id replaces the old description without an error.
            if (FloorDescriptions.ContainsKey(uid))
            {
                FloorDescriptions[uid] = description;
            }
            else
            {
                FloorDescriptions.Add(uid, description);
            }
        }

        /// <summary>
        /// Remove a floor description from the database
        /// </summary>
        /// <param name="description">the description to remove</param>
        public void RemoveFloorDescription(FloorDescription description)
        {
            // The lookup uses the id stored in the description, not the object itself, so another
            // description with the same id is also removed.
            if (FloorDescriptions.ContainsKey(description.UniqueId))
            {
                FloorDescriptions.Remove(description.UniqueId);
            }
        }

        /// <summary>
        /// Remove a floor description from the unique ID
        /// </summary>
        /// <param name="uniqueId">the unique ID of the description to remove</param>
        public void RemoveFloorDescription(UniqueId uniqueId)
        {
            if (FloorDescriptions.ContainsKey(uniqueId))
            {
                FloorDescriptions.Remove(uniqueId);
            }
        }


        #region Themes
        /// <summary>
        /// Does the theme descriptions dictionarty contain the unique Id of a theme description
        /// </summary>
        /// <param name="uniqueID">the unique ID of a theme description</param>
        /// <returns>is the theme description in the dictionary</returns>
        public bool ContainsThemeDescription(UniqueId uniqueID)
        {
            return ThemeDescriptions.ContainsKey(uniqueID);
        }

        /// <summary>
        /// Find the theme description from it's uniqueID
        /// </summary>
        /// <param name="uniqueID">The unique ID of a theme description</param>
        /// <returns>The description of the theme</returns>
        public ThemeDescription FindThemeDescription(UniqueId uniqueID)
        {
            // Throws KeyNotFoundException for an unknown id; call ContainsThemeDescription first.
            return ThemeDescriptions[uniqueID];
        }


        /// <summary>
        /// Add a theme description to the database and replace it if there are already one with the same ID
        /// </summary>
        /// <param name="uid">the unique ID of the theme description (key of the dictionary)</param>
        /// <param name="description">the theme description (value of the dictionary)</param>
        public void AddThemeDescription(UniqueId uid, ThemeDescription description)
        {
            // Adding an existing id replaces the old description. Theme-to-floor links are set
            // only in RaiseLoadedEvent, so a theme added later has no floor until that runs again.
            if (ThemeDescriptions.ContainsKey(uid))
            {
                ThemeDescriptions[uid] = description;
            }
            else
            {
                ThemeDescriptions.Add(uid, description);
            }
        }

        /// <summary>
        /// Remove a theme description from the database
        /// </summary>
        /// <param name="description">the description to remove</param>
        public void RemoveThemeDescription(ThemeDescription description)
        {
            if (ThemeDescriptions.ContainsKey(description.UniqueId))
            {
                ThemeDescriptions.Remove(description.UniqueId);
            }
        }

        /// <summary>
        /// Remove a theme description from the unique ID
        /// </summary>
        /// <param name="uniqueId">the unique ID of the description to remove</param>
        public void RemoveThemeDescription(UniqueId uniqueId)
        {
            if (ThemeDescriptions.ContainsKey(uniqueId))
            {
                ThemeDescriptions.Remove(uniqueId);
            }
        }
        #endregion // Themes

        #region Loading
        /// <summary>
        /// The file categories of floors and themes: the description type's name without
        /// "Description", as ICatalog.ComputeFileCategory gives it.
        /// </summary>
        private const string FLOOR_FILE_CATEGORY = "Floor";
        private const string THEME_FILE_CATEGORY = "Theme";

        private static readonly List<string> _allHandledFileCategories = new List<string> { FLOOR_FILE_CATEGORY, THEME_FILE_CATEGORY };

        public override List<string> AllHandledFileCategories => _allHandledFileCategories;

        public override async Task Build(LoadingType loadingType, bool loadExcludedFiles)
        {
            await LoadCatalogOperationAsync(loadingType, loadExcludedFiles);
        }

        /// <summary>
        /// Full loading reads every floor and theme file; incremental loading removes the deleted
        /// files' descriptions, then reads the updated files.
        /// </summary>
        protected override async Task LoadFilesTask(LoadingType loadingType, bool loadExcludedFiles)
        {
            if (loadingType == LoadingType.Full)
            {
                FileSystemSingleton fileManager = FileSystemSingleton.Instance;
                foreach (string fileCategory in AllHandledFileCategories)
                {
                    foreach (string fileName in fileManager.GetVersionedFilesNameFromCategory(fileCategory, loadExcludedFiles))
                    {
                        HandleLoadedFile(fileCategory, await fileManager.Local.GetFileAsync(fileName, loadExcludedFiles));
                    }
                }
                return;
            }

            foreach (KeyValuePair<string, List<MetaFile>> deletedFiles in GetDeletedFiles())
            {
                foreach (MetaFile metaFile in deletedFiles.Value)
                {
                    if (deletedFiles.Key == FLOOR_FILE_CATEGORY)
                    {
                        RemoveFloorDescription((UniqueId)metaFile.UniqueId);
                    }
                    else
                    {
                        RemoveThemeDescription((UniqueId)metaFile.UniqueId);
                    }
                }
            }

            foreach (KeyValuePair<string, HashSet<IFile>> updatedFiles in GetUpdatedFiles())
            {
                foreach (IFile file in updatedFiles.Value)
                {
                    HandleLoadedFile(updatedFiles.Key, file);
                }
            }
        }

        /// <summary>
        /// Adds the floor or theme that the file holds; a later file with the same id replaces
        /// the earlier one.
        /// </summary>
        private void HandleLoadedFile(string fileCategory, IFile loadedFile)
        {
            if (loadedFile == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "Unable to load the description from file.");
                return;
            }

            if (fileCategory == FLOOR_FILE_CATEGORY)
            {
                FloorDescription floorDescription = DtdTools.Deserialize<FloorDescription>(loadedFile.BytesContent);
                AddFloorDescription(floorDescription.UniqueId, floorDescription);
            }
            else
            {
                ThemeDescription themeDescription = DtdTools.Deserialize<ThemeDescription>(loadedFile.BytesContent);
                AddThemeDescription(themeDescription.UniqueId, themeDescription);
            }
        }
        #endregion // Loading

        /// <summary>
        /// Clears the stored data.
        /// </summary>
        public override void Clear()
        {
            // Materials and the material counter are kept; only the floor and theme descriptions
            // are cleared.
            FloorDescriptions.Clear();
            ThemeDescriptions.Clear();
        }

        //------------------------------------------------------------------------
        // Private Members
        //------------------------------------------------------------------------
        #region Private Members

        /// <summary>
        /// The catalog of descriptions for asynchronous load ans save operations
        /// </summary>
        StructureCatalogData _data = new StructureCatalogData();

        #endregion // Private Members
    }
}
