using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;

using Drasario.Core.FileSystem;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;
using Drasario.GCU3;
using Drasario.GCU3.Game.PerformanceShop;
using Unity.Entities;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Builder for the structure catalog
    /// Creates, loads, saves a structure catalog
    /// </summary>
    public static class StructureCatalogBuilder
    {
        /// <summary>
        /// Event raised when the loading or the creation of the catalog is over
        /// </summary>
        public static event Action<ICatalog> CatalogLoadedEvent
        {
            // Removing before adding means a handler registered twice still runs only once.
            add
            {
                _catalogLoadedEvent -= value;
                _catalogLoadedEvent += value;
            }
            remove { _catalogLoadedEvent -= value; }
        }

        /// <summary>
        /// Call to raise the event and clear the list of catalog loaded listenners
        /// </summary>
        /// <param name="catalog">the structure catalog create or loaded</param>
        public static void RaiseCatalogLoadedEvent(ICatalog catalog)
        {
            // The event is cleared before any handler runs. A handler can then subscribe for the
            // next load without being called again for this one.
            Action<ICatalog> action = _catalogLoadedEvent;
            if (action != null)
            {
                _catalogLoadedEvent = null;
                action(catalog);
            }
        }

        /// <summary>
        /// Creates a coroutine that will load the content of the structrure catalog
        /// </summary>
        /// <param name="catalog">The catalog to load as a coroutine</param>
        /// <param name="loadingType">depends if we are in the editor or not</param>
        /// <returns></returns>
        public static IEnumerator CreateCatalogLoadingCoroutine(ICatalog catalog, ICatalog.LoadingType loadingType, bool loadExcludedFiles = false)
        {
            // Returns null, so both the operation and LoadCatalogFromFiles get no coroutine to
            // run.
            return null;
        }
        
        /// <summary>
        /// Creates an operation for structure catalog loading. This asynchronous operation will be finished only when the structure catalog generation has
        /// succeeded or has failed.
        /// </summary>
        /// <param name="catalog">The catalog to be loaded with this operation</param>
        /// <param name="loadingType">The method to use to load the catalog</param>
        /// <returns>The generated operation</returns>
        public static IAsyncOperation CreateCatalogLoadingOperation(StructureCatalog catalog, ICatalog.LoadingType loadingType)
        {
            // The operation ends only when the coroutine above finishes.
            return new IAsyncOperation(CreateCatalogLoadingCoroutine(catalog, loadingType), "Load structure catalog")
            {
                AllowSceneActivation = true
            };
        }

        /// <summary>
        /// Loads an existing catalog using loose files in loading directories
        /// </summary>
        /// <param name="catalog">The catalog to fill from his files</param>
        /// <param name="loadingType">The method to use to load the catalog</param>
        public static void LoadCatalogFromFiles(StructureCatalog catalog, ICatalog.LoadingType loadingType, bool loadExcludedFiles = false)
        {
            CoroutineManager.Start(CreateCatalogLoadingCoroutine(catalog, loadingType, loadExcludedFiles));
        }

        /// <summary>
        /// Called when a file with a theme description has been loaded
        /// </summary>
        /// <param name="fileLoaded">the file loaded (it may be null)</param>
        /// <param name="isSuccess">if the files was loaded without errors</param>
        /// <param name="callback">the callback</param>
        /// <param name="customData">the custom data</param>
        static void OnThemeDescriptionFileLoaded(IFile fileLoaded, bool isSuccess, bool isFileCreation, FileProcessAsyncCallback callback, object customData)
        {
            // customData must be the StructureCatalog; any other object throws
            // InvalidCastException here.
            StructureCatalog catalog = (StructureCatalog)customData;

            if (isSuccess && fileLoaded != null)
            {
                ThemeDescription description = DtdTools.Deserialize<ThemeDescription>(fileLoaded.BytesContent);
                // Keyed by the id inside the file, so a later file with the same id replaces the
                // earlier one.
                catalog.AddThemeDescription(description.UniqueId, description);
            }
            else
            {
                Debug.LogError("[" + nameof(StructureCatalogBuilder) + "] Unable to load the theme description from file.");
            }
        }

        /// <summary>
        /// Called when a file with a floor description has been loaded
        /// </summary>
        /// <param name="fileLoaded">the file loaded (it may be null)</param>
        /// <param name="isSuccess">if the files was loaded without errors</param>
        /// <param name="callback">the callback</param>
        /// <param name="customData">the custom data</param>
        static void OnFloorDescriptionFileLoaded(IFile fileLoaded, bool isSuccess, bool isFileCreation, FileProcessAsyncCallback callback, object customData)
        {
            StructureCatalog catalog = (StructureCatalog)customData;

            if (isSuccess && fileLoaded != null)
            {
                FloorDescription description = DtdTools.Deserialize<FloorDescription>(fileLoaded.BytesContent);
                // AddFloorDescription may reset the material key to int.MaxValue if the file names
                // an unknown material.
                catalog.AddFloorDescription(description.UniqueId, description);
            }
            else
            {
                Drasario.Common.Logger.LogError(catalog.GetType().Name, "Unable to load the Floor description from file.");
            }
        }

        //------------------------------------------------------------------------
        // Private Members
        //------------------------------------------------------------------------
        #region Private Members

        /// <summary>
        /// Event raised when the loading or the creation of the catalog is over
        /// </summary>
        static Action<ICatalog> _catalogLoadedEvent;

        #endregion // Private Members
    }
}
