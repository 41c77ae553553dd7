using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Drasario.Common;
using Drasario.Core.Savegame;
using Drasario.Serialization;

using UnityEngine;

using Logger = Drasario.Common.Logger;
using Object = UnityEngine.Object;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.Core.FileSystem
{
	public class DatabaseManager : IGenericManager<DatabaseManager>
	{
		//==================================================================================================================
		//	Serialized fields
		//==================================================================================================================


		[SerializeField] private Database _database = new Database();

		[SerializeField] private bool _debugMode;

		[SerializeField] private bool _standaloneMode;

		[SerializeField] private DatabaseLoadingMode _standaloneLoadingMode;

		[SerializeField] 
		private List<ScriptableObject> _scriptableObjects = new List<ScriptableObject>(0);


		//==================================================================================================================
		//	Debug properties
		//==================================================================================================================


		[SerializeField]
		[Tooltip("Debug toggle used in editor to force the database to consider we are playing on a newer build.")]
		private bool _simulateNewBuild;

		// Specific flags used for standalone
		private bool _isDatabaseCorrupt;
		private bool _isDatabaseLoading;

		private const string CLIENT_VERSION_PP_KEY = "PP-Client-Version-DB";
		private const string BUILD_NUMBER_PP_KEY   = "PP-BuildNumber-DB";
		private const string DEFAULT_BUILD_GUID    = "DefaultBuildGUID123456789";


		//==================================================================================================================
		//	Public API
		//==================================================================================================================


		public bool DebugMode
		{
			get
			{
				if (Application.isPlaying)
				{
					return _debugMode || Logger.EnableFileLog;
				}

				return _debugMode;
			}
			set { _debugMode = value; }
		}


		public Database Database
		{
			get { return _database; }
		}

		public bool IsDatabaseLoaded
		{
			get { return _database != null && _database.IsLoaded() && !_isDatabaseLoading; }
		}

		public bool IsDatabaseCorrupt
		{
			get { return _isDatabaseCorrupt; }
		}

		public List<ICatalog> Catalogs
		{
			get { return _database.Catalogs; }
		}

		public int ScriptableObjectCount
		{
			get
			{
				if (_scriptableObjects == null) { return 0; }

				return _scriptableObjects.Count;
			}
		}

		public T GetCatalog<T>() where T : class, IBaseCatalog
		{
			return _database.GetCatalog<T>();
		}

		public T[] GetCatalogs<T>() where T : class, IBaseCatalog
		{
			return _database.GetCatalogs<T>();
		}

		public T GetScriptableObject<T>() where T : ScriptableObject
		{
			var count = _scriptableObjects.Count;
			for (var i = 0; i < count; i++)
			{
				var so = _scriptableObjects[i];
				if (so != null && typeof(T).IsAssignableFrom(so.GetType()))
				{
					return so as T;
				}
			}
			return null;
		}

		public ScriptableObject GetScriptableObjectAt(int index)
		{
			if (_scriptableObjects != null)
			{
				var count = _scriptableObjects.Count;
				if(index > -1 && index < count)
				{
					return _scriptableObjects[index];
				}
				IDrasarioLogger.LogWarning<CoreTags.Database>("Couldn't find a ScriptableObject at index " + index.ToString() + ", the index is out of range");
				return null;
			}
			IDrasarioLogger.LogWarning<CoreTags.Database>("Couldn't find a ScriptableObject at index " + index.ToString() + ", _scriptableObjects is null");
			return null;
		}

		public async void LoadDatabase(bool forceRebuild = false, Action loadedEvent = null)
		{
			await LoadingOperation(forceRebuild);

			if (Utils.IsActionValid(ref loadedEvent))
			{
				loadedEvent();
			}
		}

		private bool IsOnEditor()
		{
			// In editor, we always load from editor asset.
			if (!Application.isPlaying || Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor)
			{
				if (!_standaloneMode)
				{
					return true;
				}
			}

			return false;
		}

		private async Task StandaloneLoadingOperation()
		{
			bool writeToPersistent = false;
			bool takePackageDatabase = false;
			bool packageLoadFailed = false;

			IDrasarioLogger.Log<CoreTags.Database>($"StandaloneLoadingOperation : FileSystemSingleton.CanWritePersistentData() == {FileSystemSingleton.CanWritePersistentData()}|| IsNewClientVersion() == {IsNewClientVersion()}");

			if (!FileSystemSingleton.CanWritePersistentData() || !IsDatabaseFilePresentInPersistent() || IsNewClientVersion() || IsNewBuildNumber())
			{
				// First launch or new client version OR first deployment since last standalone version -> Take the Database from static package
				writeToPersistent = true;
				packageLoadFailed = !await LoadDatabaseFromPackageAsync();
			}
			else
			{
				if (!takePackageDatabase && !TryReadDatabaseFromPersistentFile())
				{
					IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Load Database on disk failed (file broken ?), load from package instead");
					writeToPersistent = true;
					packageLoadFailed = !await LoadDatabaseFromPackageAsync();
				}
			}

			IDrasarioLogger.Log<CoreTags.Database>($"StandaloneLoadingOperation : takePackageDatabase : {takePackageDatabase}");

			// Common to both cases (first time or load from persistent)
			if (await TrueSingleton<FileSystemSingleton>.Instance.PerformFileManagerNetworkInitialization(_database.Version))
			{
				if (DebugMode)
				{
					IDrasarioLogger.Log<CoreTags.Database>("Some files have been updated. Reload catalogs incrementally.");
				}
				await _database.LoadCatalogsAsync(ICatalog.LoadingType.Incremental);

				// If a patch occurred, we want to update the client version number in the database
				_database.Version = TrueSingleton<FileSystemSingleton>.Instance.StandaloneVersionedFilesMap.ClientDatabaseVersion;
				writeToPersistent = true;
			}

			if (writeToPersistent && !packageLoadFailed)
			{
				WriteDatabaseToPersistentFile(_database);
			}
		}

		private async Task<bool> LoadDatabaseFromPackageAsync()
		{
			var streamReadResult =  await ReadDatabaseFromPackageFile();

			if(DebugMode)
			{
				IDrasarioLogger.Log<CoreTags.Database>(GetType().Name, "Database read from package : " + streamReadResult.ToString());
			}

			if (streamReadResult != DatabaseStreamLoadingResult.Success)
			{
				IDrasarioLogger.Log<CoreTags.Database>(GetType().Name, "Cannot load database from package location.");
				_isDatabaseCorrupt = true;
				return false;
			}
			return true;
		}


		//==================================================================================================================
		// Load / Write operations
		//==================================================================================================================

		public async Task LoadingOperation(bool forceEditorLoading = false)
		{
			_isDatabaseLoading = true;

			switch (_standaloneLoadingMode)
			{
				case DatabaseLoadingMode.Regular:
					await StandaloneLoadingOperation();
					break;
				case DatabaseLoadingMode.AlwaysFromPackage:
					await LoadDatabaseFromPackageAsync();
					break;
			}

			_database.RaisePostLoadEvent();

			_isDatabaseLoading = false;
		}

		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void WriteDatabaseToPackageFile(Database database)
		{
			if (DebugMode)
			{
				Logger.Log(GetType().Name, "Write database to package.");
			}

			database.Version = TrueSingleton<FileSystemSingleton>.Instance.StandaloneVersionedFilesMap.ClientDatabaseVersion;
			database.ClientVersion = GetClientVersion();
			var data = Database.Serialize(database);
			FileUtils.SaveBytesToDisk(GetPackageDatabaseFilePath(), data);
		}

		private async Task<DatabaseStreamLoadingResult> ReadDatabaseFromPackageFile()
		{
			IDrasarioLogger.Log<CoreTags.Database>("ReadDatabaseFromPackageFile : " + GetUrlPackageDatabaseFilePath());
			DatabaseStreamLoader loader = new DatabaseStreamLoader(GetUrlPackageDatabaseFilePath());

			Database db = await loader.Run();

			if (db != null)
			{
				_database = db;
				return DatabaseStreamLoadingResult.Success;
			}
			else
			{
				return DatabaseStreamLoadingResult.Fail;
			}
		}

		private string GetPackageDatabaseFilePath()
		{
			return FileSystemSingleton.GetStreamingAssetsFilePath(FileSystemSingleton.CONFIGS_FILES_FOLDER, "Database") + "/Database.db";
		}

		private string GetUrlPackageDatabaseFilePath()
		{
			return FileSystemSingleton.AddUrlPrefix(FileSystemSingleton.GetStreamingAssetsFilePath(FileSystemSingleton.CONFIGS_FILES_FOLDER, "Database") + "/Database.db");
		}

		private bool IsDatabaseFilePresentInPackage()
		{
			Logger.LogError(GetType().Name, "Cannot test database presence in package while not in editor.");
			return false;
		}

		private bool IsNewClientVersion()
		{
			return !PlayerPrefsHelper.TryGetString(CLIENT_VERSION_PP_KEY, out string previousClientVersion) || !previousClientVersion.Equals(Application.version);
		}

		private bool IsNewBuildNumber()
		{
			// Debug simulate new standalone
			if ((Application.isPlaying == false || Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor) && _simulateNewBuild)
			{
				return true;
			}

			return !PlayerPrefsHelper.TryGetString(BUILD_NUMBER_PP_KEY, out string previousBuildNumber) || !previousBuildNumber.Equals(GetBuildGUID());
		}

		private string GetClientVersion()
		{
			return Inputs.VersionInfo.ApplicationVersion().ToShortString();
		}

		private string GetBuildGUID()
		{
			// In editor, use the default build GUID
			if (Application.isPlaying == false || Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor)
			{
				return DEFAULT_BUILD_GUID;
			}
			return Application.buildGUID;
		}

		private void WriteDatabaseToPersistentFile(Database database)
		{
			if(!FileSystemSingleton.CanWritePersistentData())
			{
				IDrasarioLogger.LogError<CoreTags.Database>(GetType().Name, "Calling WriteDatabaseToPersistentFile even though we can't write to persistent data.");
				return;
			}

			database.ClientVersion = GetClientVersion();

			var data = Database.Serialize(database);
			bool hasError = false;


			try
			{
				FileUtils.SaveBytesToDisk(GetPersistentDatabaseFilePath(), data);
			}
			catch (Exception e)
			{
				IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Exception during database write : " + e.Message);
				hasError = true;
			}

			if (!hasError)
			{
				PlayerPrefsHelper.SetString(CLIENT_VERSION_PP_KEY, Application.version);
				PlayerPrefsHelper.SetString(BUILD_NUMBER_PP_KEY, GetBuildGUID());
			}
		}

		private bool TryReadDatabaseFromPersistentFile()
		{
			IDrasarioLogger.Log<CoreTags.Database>($"ReadDatabaseFromPersistentFile : IsDatabaseFilePresentInPersistent() == {IsDatabaseFilePresentInPersistent()}");
			if (!IsDatabaseFilePresentInPersistent())
			{
				IDrasarioLogger.LogError<CoreTags>(GetType().Name, "No Database in persistent files !");
				return false;
			}

			IDrasarioLogger.Log<CoreTags.Database>("ReadBytesFromDisk : " + GetPersistentDatabaseFilePath());

			DatabaseAsyncDeserializer deserializer = null;
			try
			{
				if (!FileUtils.TryReadBytesFromDisk(GetPersistentDatabaseFilePath(), out var data))
				{
					return false;
				}

				deserializer = new DatabaseAsyncDeserializer(data);
				deserializer.Deserialize();
			}
			catch (Exception e)
			{
				IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Exception during database read or deserialize: " + e.Message);
				return false;
			}


			if (deserializer.Database == null)
			{
				return false;
			}

			_database = deserializer.Database;

			return true;
		}

		public void RemoveDatabaseFromPersistantFile()
		{
		}

		//==================================================================================================================
		//	Utilities
		//==================================================================================================================

		public static string GetPersistentDatabaseFolder()
		{
			return FileSystemSingleton.GetPersistentDataFilePath(FileSystemSingleton.CONFIGS_FILES_FOLDER, "Database") + "/";
		}
		public static string GetPersistentDatabaseFilePath()
		{
			return GetPersistentDatabaseFolder() + "Database.db";
		}

		private bool IsDatabaseFilePresentInPersistent()
		{
			return FileUtils.IsFilePresent(GetPersistentDatabaseFilePath());
		}

		private enum DatabaseLoadingMode
		{
			Regular = 0,
			AlwaysFromPackage = 1
		}

		private enum DatabaseStreamLoadingResult
		{
			Fail = 0,
			Success = 1
		}
	}
}
