using Drasario.Common;
using Drasario.Core.Network;
using Drasario.Core.Security;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.FileSystem
{
    /// <summary>
    /// A <see cref="Database"/> handles description <see cref="ICatalog"/> and <see cref="IDatabaseData"/> in order to be able to serialize everything.
    /// For now, every description is known in OOP when compiling, not in data-oriented.<br/>
    /// <see cref="ICatalog"/> and <see cref="IDatabaseData"/> being linked.
    /// </summary>
    [Serializable]
    public class Database
    {
        #region Var
        /// <summary>
        /// Not marked DtdSerializeField, so catalogs are not written into the serialized bytes and
        /// are reattached after loading.
        /// </summary>
        [SerializeField]
        private List<ICatalog> _catalogs = new List<ICatalog>(0);

        [DtdSerializeField]
        private List<IDatabaseData> _databaseData = new List<IDatabaseData>(0);

        [DtdSerializeField]
        private DateTime _generationDate = DateTime.UtcNow;

        [DtdSerializeField]
        private int _version;

        [DtdSerializeField]
        private string _clientVersion = "";
        #endregion Var

        #region Properties
        /// <summary>
        /// Gets or sets the client version.
        /// </summary>
        /// <value>The client version.</value>
        public string ClientVersion
        {
            get
            {
                return _clientVersion;
            }
            set
            {
                _clientVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets the generation date.
        /// </summary>
        /// <value>The generation date.</value>
        public DateTime GenerationDate
        {
            get
            {
                return _generationDate;
            }
            set
            {
                _generationDate = value;
            }
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public int Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        public List<ICatalog> Catalogs
        {
            get
            {
                return _catalogs;
            }
            set
            {
                _catalogs = value;
            }
        }
        #endregion Properties

        #region Serialize
        public static byte[] Serialize(Database database)
        {
            // Returns null unless every non-null catalog is loaded, so partial data is never
            // written.
            if(database != null && database.AreAllCatalogsLoaded())
            {
                /// pre serialize step.
                database.OnPreSerialize();

                return DatabaseSerializer.Serialize(DtdTools.Serialize(database));
            }
            return null;
        }
        #endregion Serialize

        public void Clear()
        {
            for (int i = 0; i < _catalogs.Count; ++i)
            {
                // Unlike Unload, a null entry here throws.
                _catalogs[i].Clear();
            }
        }

        public T GetCatalog<T>() where T : class, IBaseCatalog
        {
            int catalogCount = _catalogs.Count;
            for (int i = 0; i < catalogCount; i++)
            {
                var catalog = _catalogs[i];
                if (catalog is T)
                {
                    return catalog as T;
                }
            }

            return null;
        }

        public T[] GetCatalogs<T>() where T : class, IBaseCatalog
        {
            var result = new List<T>();

            var catalogCount = _catalogs.Count;
            for (var i = 0; i < catalogCount; i++)
            {
                var catalog = _catalogs[i];
                if (catalog is T)
                {
                    result.Add(catalog as T);
                }
            }

            return result.ToArray();
        }

		internal async Task LoadCatalogsAsync(ICatalog.LoadingType loadingType)
        {
            List<Task> tasks = new List<Task>();
            // first every catalog needs to be loaded
            for (int i = 0; i < _catalogs.Count; ++i)
            {
				ICatalog catalog = _catalogs[i];
                if (catalog != null)
                {
				    // Incremental loading skips catalogs that are loaded and have no updated or
				    // deleted files.
				    if (loadingType == ICatalog.LoadingType.Full || !catalog.IsCatalogLoaded || catalog.AreFilesUpdated())
				    {
					    tasks.Add(_catalogs[i].LoadAsync(loadingType));
				    }
                }
                else
                {
                    Logger.LogError(GetType().Name, "A catalog is null when performing loading.");
                }
            }

			// All catalogs load concurrently; linking data only starts once every one has
			// finished.
			await Task.WhenAll(tasks);

			// now call post load (setting up database data link)
			for (var i = 0; i < _catalogs.Count; i++)
            {
				var catalog = _catalogs[i];
				if (catalog != null)
				{
					// Runs for every non-null catalog, including those that were skipped above.
					catalog.GetDatabaseData()?.OnPostDeserialize(catalog);
				}
            }
        }

        /// <summary>
        /// Saving the database (in case of auto save local database modification etc).
        /// </summary>
		/// <param name="force">Forces the save.</param>
        public void SaveCatalogs(bool force = false)
        {
        }

        /// <summary>
        /// whether or not all catalogs are loaded.
        /// </summary>
        public bool IsLoaded()
        {
            return AreAllCatalogsLoaded();
        }

        /// <summary>
        /// Checks if all catalogs are loaded.
        /// </summary>
        /// <returns><c>true</c>, if all catalogs are loaded, <c>false</c> otherwise.</returns>
        private bool AreAllCatalogsLoaded()
        {
            for (int i = 0; i < _catalogs.Count; ++i)
            {
                ICatalog catalog = _catalogs[i];
                // Null entries are ignored, so a list of nulls counts as loaded.
                if (catalog != null && !catalog.IsCatalogLoaded)
                {
                    return false;
                }
            }

            return true;
        }

        public void Unload()
        {
            for (int i = 0; i < _catalogs.Count; ++i)
            {
                ICatalog catalog = _catalogs[i];
                if (catalog != null)
                {
                    catalog.Clear();
                }
            }
        }

        public void RaisePostLoadEvent()
        {
            for (int i = 0; i < _catalogs.Count; ++i)
            {
                ICatalog catalog = _catalogs[i];
                if (catalog != null)
                {
                    if (catalog.IsCatalogLoaded)
                    {
                        catalog.RaiseLoadedEvent();
                    }
                    else
                    {
                        Logger.LogError(GetType().Name, "Cannot raise loaded event on a not loaded catalog : " + _catalogs[i].GetType().Name);
                    }
                }
            }
        }

        /// <summary>
        /// Performs post deserialize step (linking database data with catalogs).
        /// </summary>
        public void OnPostDeserialize()
        {
            // A mismatch is only logged; catalogs without matching data keep their current data.
            if (_databaseData.Count != _catalogs.Count)
            {
                Logger.LogError(GetType().Name, "The number of catalogs (" + _catalogs.Count + ") does not match the number of data (" + _databaseData.Count + "), generate your database.");
            }

            // found and set data for every catalog
            for (int i = 0; i < _databaseData.Count; ++i)
            {
                Type dataCatalogType = _databaseData[i]?.GetCatalogType();
                for (int j = 0; j < _catalogs.Count; ++j)
                {
                    var catalog = _catalogs[j];
                    // Matching is by exact runtime type, so data for a base type does not attach
                    // to a derived catalog.
                    if (catalog != null && dataCatalogType == catalog.GetType())
                    {
                        catalog.SetDatabaseData(_databaseData[i]);
                    }
                }
            }

            /// Post deserialize extended step, done only after data are provided.
            foreach (var catalog in _catalogs)
            {
                // Null catalogs and catalogs without data are skipped.
                if (catalog != null)
                {
                    catalog.GetDatabaseData()?.OnPostDeserialize(catalog);
                }
            }
        }

        private void OnPreSerialize()
        {
            // The data list is rebuilt from the catalogs on each save, dropping data of catalogs
            // that are null or return null.
            _databaseData.Clear();

            for (int i = 0; i < _catalogs.Count; ++i)
            {
                if (_catalogs[i] == null) continue;

                IDatabaseData data = _catalogs[i].GetDatabaseData();
                if (data != null)
                {
                    data.OnPreSerialize(_catalogs[i]);
                    _databaseData.Add(data);
                }
            }

            // The date is stamped at serialization time, not when the object was created.
            _generationDate = DrasarioTime.UtcNow;
        }
    }
}
