using Drasario.Common;
using Drasario.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.Core.FileSystem
{
	/// <summary>
	/// Base of a database catalog, the parameter type T is the description this catalog can manage.<br/>
	/// Catalogs can now be passed by reference <see cref="CatalogReference{T_catalog, T_description, T_icon}"/>.<br/>
	/// You have to write your derived catalogs in order to use it, descriptions are handled as <see cref="ScriptableObject"/> that can be an <see cref="IDescription"/>, an <see cref="IDescriptionList{TDescription}"/>, <see cref="IDescriptionArray{TDescription}"/> or an <see cref="IDescriptionArrayList{TDescription}"/>.<br/>
	/// <seealso cref="CatalogDescription"/>
	/// </summary>
	[HelpURL("https://docs.example/wiki/spaces/EN/pages/17531265/Catalogs")]
	public abstract class ICatalog : ScriptableObject, IBaseCatalog
	{
		#region Classes
		public delegate void CatalogLoadedDelegate(ICatalog catalog);
		public enum LoadingType
		{
			Full = 0,
			Incremental = 1
		}
        #endregion

        #region Var
        private const string CATALOG_NAME = "Catalog";
        private const string DESCRIPTION_NAME = "Description";
        private bool _isCatalogLoaded = false;
        private bool _isLoading = false;
        private bool _isSaving = false;
		private bool _areExcludedFilesLoaded = false;
        private Task _loadingTask = null;
		#endregion

		#region Events
		private static CatalogLoadedDelegate _anyCatalogLoadedEvent = null;
		/// <summary>
		/// Triggered any time any catalog is loaded. <see cref="RaiseLoadedEvent"/>
		/// </summary>
		public static event CatalogLoadedDelegate AnyCatalogLoadedEvent
		{
			add
			{
				// Removing before adding keeps a handler from being registered twice, so each
				// subscriber is called once per loaded catalog however often it subscribes.
				_anyCatalogLoadedEvent -= value;
				_anyCatalogLoadedEvent += value;
			}
			remove
			{
				_anyCatalogLoadedEvent -= value;
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Whether or not this catalog is loaded and ready to be used.
		/// </summary>
		public bool IsCatalogLoaded
		{
			get
			{
				return _isCatalogLoaded;
			}
		}
		/// <summary>
		/// Whether or not this catalog is loading.
		/// </summary>
		public bool IsLoading
		{
			get
			{
				return _isLoading;
			}
		}

        /// <summary>
        /// Whether or not this catalog is saving.
        /// </summary>
        public bool IsSaving
        {
            get
            {
                return _isSaving;
            }
        }

		/// <summary>
		/// Wheter or not excluded files have been loaded for this catalog.
		/// </summary>
		public bool AreExcludedFilesLoaded
		{
			get
			{
				return _areExcludedFilesLoaded;
			}
		}

		/// <summary>
		/// Returns whether or not this catalog can be synchronized with the server.
		/// By default, returns false.
		/// </summary>
		public virtual bool IsSynchronizable
		{
			get
			{
				return false;
			}
		}
		#endregion Properties

		/// <summary>
		/// The category of an <see cref="IFile"/> is just the name of the description without its extension.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		protected static string ComputeFileCategory<T>() where T : IDescription
		{
			// For a nested type the full name contains '+', which the split on '.' does not
			// remove.
			string name = typeof(T).ToString();
			string[] type = name.Split('.');
			// Strips every occurrence of "Catalog" and "Description" from the last segment of the
			// type name, so "Game.CardDescription" gives "Card".
			return type[type.Length - 1].Replace(CATALOG_NAME, "").Replace(DESCRIPTION_NAME, "");
		}
        #region IBaseCatalog
		/// <summary>
		/// Set this catalog dynamic data.
		/// </summary>
		public virtual void SetDatabaseData(IDatabaseData data)
        {
            if (data != null)
            {
                /// this catalog is loaded after a data setup.
                _isCatalogLoaded = true;
            }
        }
        /// <summary>
        /// Set every item of this catalog to default, any loaded files that define items will be removed.
        /// </summary>
        public virtual void Clear()
        {
            _isCatalogLoaded = false;
        }
        #endregion IBaseCatalog

        #region Loading and Saving.
        /// <summary>Loads the catalog.</summary>
        public async Task LoadAsync(LoadingType loadingType)
		{
			await LoadCatalogOperationAsync(loadingType);
		}
		#endregion

		/// <summary>
		/// Returns a task that will execute the actual operation of loading a catalog.
		/// </summary>
		protected async Task LoadCatalogOperationAsync(LoadingType loadingType, bool loadExcludedFiles = false)
		{
            // The lock makes check-and-start atomic, so concurrent callers share one running task
            // instead of starting a second load.
            lock (this)
            {
				if (_loadingTask == null || _loadingTask.IsCompleted)
				{
					// A request made while a load is running is only logged; its own loadingType
					// and loadExcludedFiles are ignored and the caller waits on the running task.
					_loadingTask = PerformLoadCatalogOperationAsync(loadingType, loadExcludedFiles);
				}
				else
				{
					IDrasarioLogger.Log<CoreTags.Database>($"Loading task is already running. Asked {nameof(loadingType)} = {loadingType}.", null);
				}

			}
			// Awaited outside the lock, since a lock body cannot contain an await.
			await _loadingTask;
        }

        private async Task PerformLoadCatalogOperationAsync(LoadingType loadingType, bool loadExcludedFiles = false)
        {
			FileSystemSingleton fileManager = FileSystemSingleton.Instance;
			if (fileManager != null)
			{
				Stopwatch watcher = new Stopwatch();
				watcher.Start();

				_isLoading = true;

				// wait for file manager to be loaded.
				while(fileManager.State == FileManagerState.NotReady)
				{
					await Task.Yield();
                }

				// Has to load the catalog
				IDrasarioLogger.Log<CoreTags.Database>($"{GetType().Name} needs to be loaded : ({loadingType})", null);

				// if full operation first need to clear data
				if (loadingType == LoadingType.Full)
				{
					/// Clear current
					Clear();
				}
                bool allWentWell = true;
                // loading operation
                try
                {
                    await LoadFilesTask(loadingType, loadExcludedFiles);
                }
                catch (Exception e)
                {
					IDrasarioLogger.LogError<CoreTags.Database>($"An exception occurred while loading catalog {GetType().Name} : Exception = {e}", null);
                    // On failure the loaded flags keep their previous values, but the loading flag
                    // is still reset and the loaded event is still raised.
                    allWentWell = false;
                }

				// wait for file system final loading.
				if (allWentWell)
				{
					// Files may still be loading after LoadFilesTask returns, so the catalog is
					// only marked loaded once the file system has none left.
					while (FileSystemSingleton.Instance.HasLoadingFiles)
					{
                        await Task.Yield();
					}


                    // load ended
                    _isCatalogLoaded = true;
                    // Overwritten on every successful load, so a later load without excluded files
                    // resets this to false.
                    _areExcludedFilesLoaded = loadExcludedFiles;
                }
				_isLoading = false;

				watcher.Stop();

				// Since some objects are loaded when game is in edit mode (UnitarEditorFX, ComponentFX...)
				// we have to ensure debug mode to not pollute editor console.
                if (DatabaseManager.HasInstance && DatabaseManager.Instance.DebugMode)
				{
					IDrasarioLogger.LogError<CoreTags.Database>($"{GetType().Name} " + (allWentWell ? $" loaded in {watcher.Elapsed}" : " : an error occurred while loading the files."), null);
				}

				// Raised after both success and failure; handlers should check IsCatalogLoaded.
				RaiseLoadedEvent();
			}
			else
			{
				IDrasarioLogger.LogWarning<CoreTags.Database>($"Cannot load {GetType().Name} without a file manager in the scene or with a load file callback null.", null);
			}
		}

		/// <summary>
		/// Raises this catalog loaded event.
		/// This is done automatically after the load process of a catalog is perfomed.
		/// You do not need to perform this method on your own. If this is the case, remember to always check <see cref="IsCatalogLoaded"/> before performing something.
		/// </summary>
		public virtual void RaiseLoadedEvent()
		{
			if (_anyCatalogLoadedEvent != null)
			{
				_anyCatalogLoadedEvent(this);
			}
		}

		public bool AreFilesUpdated()
		{
            FileSystemSingleton fileSystem = FileSystemSingleton.Instance;
			// True as soon as any handled category has an updated or deleted file entry.
			foreach (string category in AllHandledFileCategories)
			{
                if (fileSystem.UpdatedFiles.ContainsKey(category) || fileSystem.DeletedFiles.ContainsKey(category))
				{
					return true;
				}
			}

            return false;
        }

		public Dictionary<string, HashSet<IFile>> GetUpdatedFiles()
		{
			FileSystemSingleton fileSystem = FileSystemSingleton.Instance;

			Dictionary<string, HashSet<IFile>> updatedFiles = new Dictionary<string, HashSet<IFile>>();
			foreach (string category in AllHandledFileCategories)
			{
				HashSet<IFile> files = null;
				// The returned sets are the file system's own instances, shared rather than
				// copied.
				if (fileSystem.UpdatedFiles.TryGetValue(category, out files))
				{
					updatedFiles.Add(category, files);
				}
			}

			return updatedFiles;
		}

        public Dictionary<string, List<MetaFile>> GetDeletedFiles()
        {
            var fileSystem = FileSystemSingleton.Instance;

            var deletedFiles = new Dictionary<string, List<MetaFile>>();
            foreach (var category in AllHandledFileCategories)
            {
                List<MetaFile> files = null;
                // The returned lists are the file system's own instances, shared rather than
                // copied.
                if (fileSystem.DeletedFiles.TryGetValue(category, out files))
                {
                    deletedFiles.Add(category, files);
                }
            }

            return deletedFiles;
        }

        /// <summary>
        /// Populate the existing local database catalog with the content of a text file (format : itemId    description   icon)
        /// </summary>
        /// <param name="textFilePath">The text file path from where to load the pre-existing IM</param>
        /// <returns></returns>
        public virtual Task ImportFromUnicodeTxt(string textFilePath)
        {
			return Task.CompletedTask;
        }

        #region Abstracts
        public abstract List<string> AllHandledFileCategories { get; }
        protected abstract Task LoadFilesTask(LoadingType loadingType, bool loadExcludedFiles);
		public abstract Task Build(LoadingType loadingType, bool loadExcludedFiles);
        public abstract IDatabaseData GetDatabaseData();
        #endregion Abstracts
    }
}
