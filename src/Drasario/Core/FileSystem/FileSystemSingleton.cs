/*
 * Coordinates versioned data files: it builds persistent-data and streaming-assets paths, asks the
 * server which files changed after a given version, and downloads or marks as deleted each changed
 * file while tracking progress. PerformFileManagerNetworkInitialization waits for FileSynchronizer
 * to be ready, loads the volatile files map, fetches the newer file list and hands it to
 * OnFilesVersionReceived. That method fills UpdatedFiles and DeletedFiles by category, raises
 * StartUpdatingFilesFromServer and stores the new client database version. State, the completion
 * ratio and the updating flag are shared fields changed along this path and read by callers. Name
 * lookups check the standalone versioned map before the volatile map, and the in-memory
 * loaded-file set is cleared when a version check finishes.
 */
using Drasario.Common;
using Drasario.Core.Network;
using Drasario.Core.Platforms;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.FileSystem
{
	public class FileSystemSingleton : TrueSingleton<FileSystemSingleton>
	{
		#region Variables

		public static readonly string CONFIGS_FILES_FOLDER = "Configs";

		/// <summary>
		/// In-memory set of loaded IFile objects, searched by name; AddFileToLoadedCache only adds
		/// to it while the application is playing.
		/// </summary>
		private HashSet<IFile> _loadedFiles = new HashSet<IFile>();
		/// <summary>
		/// Files downloaded during the last version check, grouped by category; cleared at the
		/// start of each check in _PerformCheckFilesVersionOperation.
		/// </summary>
		private Dictionary<string, HashSet<IFile>> _updatedFiles = new Dictionary<string, HashSet<IFile>>();
		/// <summary>
		/// Metadata of files the server marked as deleted during the last version check, grouped by
		/// category; cleared together with the updated files.
		/// </summary>
		private Dictionary<string, List<MetaFile>> _deletedFiles = new Dictionary<string, List<MetaFile>>();
		private VolatileFilesMap _volatileFilesMap;

		private FileManagerState _state;

		/// <summary>
		/// Count of files still loading, set from outside through LoadingFiles; the version check
		/// waits until it drops to zero before clearing the update maps.
		/// </summary>
		private int _loadingFiles;

		private bool _updatingFilesFromServer;
		private float _updatingFilesFromServerCompletion;
		private int _updatingFilesFromServerCount;
		private System.Action _startUpdatingFilesFromServer = null;

		private NetworkFileManager _networkFileManager;
		private LocalFileManager _localFileManager;

		#endregion

		#region Accessors

		public VersionedFilesMap StandaloneVersionedFilesMap
		{
			get { return SingletonScriptableObject<FileSystemSettings>.Instance.StandaloneVersionedFilesMap; }
		}

		public Dictionary<string, HashSet<IFile>> UpdatedFiles
		{
			get { return _updatedFiles; }
		}

		public Dictionary<string, List<MetaFile>> DeletedFiles
		{
			get { return _deletedFiles; }
		}

		public VolatileFilesMap VolatileFilesMap
		{
			get { return _volatileFilesMap; }
		}

		public NetworkFileManager Network
		{
			get { return _networkFileManager; }
		}

		public LocalFileManager Local
		{
			get { return _localFileManager; }
		}

		public bool DebugMode
		{
			get { return SingletonScriptableObject<FileSystemSettings>.Instance.DebugMode; }
		}

		public HashSet<IFile> LoadedFiles { get => _loadedFiles; set => _loadedFiles = value; }

		public FileManagerState State
		{
			// Outside play mode the network state is ignored and callers always see
			// ReadyAndUpToDate.
			get 
			{
				if (Application.isPlaying)
					return _state; 
				else
					return FileManagerState.ReadyAndUpToDate;
			}
		}

		public bool HasLoadingFiles
		{
			get { return _loadingFiles > 0; }
		}

		public int LoadingFiles { get => _loadingFiles; set => _loadingFiles = value; }

		public bool UpdatingFilesFromServer
		{
			get { return _updatingFilesFromServer; }
		}

		public float UpdatingFilesFromServerCompletion
		{
			get { return _updatingFilesFromServerCompletion; }
		}

		public int UpdatingFilesFromServerCount
		{
			get { return _updatingFilesFromServerCount; }
		}

		#endregion

		#region Events

		public event System.Action StartUpdatingFilesFromServer
		{
			add
			{
				// Removing the handler before adding it keeps each handler subscribed at most
				// once, so subscribing twice does not make it run twice.
				_startUpdatingFilesFromServer -= value;
				_startUpdatingFilesFromServer += value;
			}
			remove
			{
				_startUpdatingFilesFromServer -= value;
			}
		}

		#endregion

		#region Methods

		public FileSystemSingleton()
		{
			// Both managers receive this instance at construction, so they exist before any
			// network or local call.
			_networkFileManager = new NetworkFileManager(this);
			_localFileManager = new LocalFileManager(this);
		}

		/// <summary>
		/// Whether or not the plateform allows to write in the persistent data path.
		/// </summary>
		/// <returns></returns>
		public static bool CanWritePersistentData()
		{
			//Applicaiton.persistentDataPath of iOS allows to write but will be cleared after application update.
			//Only the temporaryCachePath CAN'T be cleared by the system.
			return true;
		}

		public static bool IsStandalone()
		{
			// Only these six player platforms count as standalone; the editor and every other
			// platform return false, which changes the path rules below.
			return Application.platform == RuntimePlatform.WindowsPlayer
					|| Application.platform == RuntimePlatform.Android
					|| Application.platform == RuntimePlatform.IPhonePlayer
					|| Application.platform == RuntimePlatform.tvOS
					|| Application.platform == RuntimePlatform.OSXPlayer
					|| Application.platform == RuntimePlatform.Switch;
		}

		public static string AddUrlPrefix(string filePath)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				//On Android, we must add the 'file://' part to the url.
				if (!filePath.Contains("file://"))
					return "file://" + filePath;
				else
					return filePath;
			}
			else
			{
				return Paths.GetResourceUrlPrefix() + filePath;
			}
		}

		public static string GetUrlDiskVersionedFilePath(string filename, IFilesMap filesMap)
		{
			// On a non-standalone platform with a versioned map the disk path is the empty string,
			// so the result is the URL prefix alone.
			string filePath = GetDiskVersionedFilePath(filename, filesMap);

			if (filesMap.IsVersioned())
				return FileSystemSingleton.AddUrlPrefix(filePath);
			else
				return filePath;
		}

		public static string GetDiskVersionedFilePath(string filename, IFilesMap filesMap, bool forceSelfHierarchy = false)
		{
			// The path is built on standalone platforms or for non-versioned maps, always under
			// the versioned folder with ".nfi" appended; every other case returns an empty string.
			if (IsStandalone() || !filesMap.IsVersioned())
			{
				return GetPersistentDataFilePath(Paths.VersionedFilesFolderName, filename) + ".nfi";
			}

			return "";
		}

		public static string GetPersistentDataFilePath(string folder, string filename)
		{
			string path = "";
			if (IsStandalone())
			{
				if (CanWritePersistentData())
				{
					path = Application.persistentDataPath;
					// On iOS and tvOS a leading "/" is added in front of the persistent data path.
					if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.tvOS)
						path = "/" + path;
				}
				else
				{
					path = Application.temporaryCachePath;
				}
			}
			else
			{
				path = Application.persistentDataPath;
			}

			// With folder "Configs" and filename "a.nfi" the result is "<root>/Configs/a.nfi"; an
			// empty filename leaves a trailing "/", which CreateFilesDirectory relies on to
			// address the folder itself.
			if (string.IsNullOrEmpty(folder))
				return path + "/" + filename;
			else
				return path + "/" + folder + "/" + filename;
		}

		public static string GetStreamingAssetsFilePath(string folder, string filename)
		{
			string path = Application.streamingAssetsPath;
			if (string.IsNullOrEmpty(folder))
				return path + "/" + filename;
			else
				return path + "/" + folder + "/" + filename;
		}

		/// <summary>
		/// Returns true when the server listed at least one file newer than the given version,
		/// counting deletions as well as downloads.
		/// </summary>
		public async Task<bool> PerformFileManagerNetworkInitialization(int version)
		{
			// The state reads ReadyAndUpToDate while waiting for FileSynchronizer and switches to
			// NotReady only once the check itself begins.
			_state = FileManagerState.ReadyAndUpToDate;

			await Task.Yield();

			while (FileSynchronizer.Instance.State == FileSynchronizerState.NotReady)
				await Task.Yield();

			_state = FileManagerState.NotReady;
			_updatingFilesFromServer = false;

			// Passing UpToDate means an existing volatile map is loaded without being cleared.
			LoadVolatileFilesMap(ClientVersionStatus.UpToDate);

			List<UpdatedFile> filesToUpdate = null;
			bool isSuccess;
			// Any exception during the check is logged and turns into a failed check, which
			// OnFilesVersionReceived reports as ReadyAndOutDated.
			try
			{
				filesToUpdate = await _PerformCheckFilesVersionOperation(version);
				isSuccess = true;
			}
			catch (System.Exception e)
			{
				Logger.LogError(GetType().Name, e.StackTrace);
				isSuccess = false;
			}

			await OnFilesVersionReceived(isSuccess, filesToUpdate);

			return (filesToUpdate != null && filesToUpdate.Count > 0);
		}

		/// <summary>
		/// Waits until no file is loading, then clears the update maps before fetching; in offline
		/// mode it returns null, which the caller treats as a successful check with nothing to
		/// update.
		/// </summary>
		public async Task<List<UpdatedFile>> _PerformCheckFilesVersionOperation(int version)
		{
			while (HasLoadingFiles)
				await Task.Yield();

			_updatedFiles.Clear();
			_deletedFiles.Clear();

			if (!INetworkManager.Instance.OfflineMode)
			{
				UploadedNfiInfoDTO uploadedNfiInfo = await NFIDownloader.LoadUploadedNfiInfo();
				// Keeps only entries newer than the client version; with version 5, entries at 5
				// or below are dropped and 6 and above stay.
				uploadedNfiInfo?.nfis.RemoveAll(file => file.Version <= version);
				return uploadedNfiInfo?.nfis;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Applies the server's file list: deleted entries are recorded and lower the counter
		/// target, other entries are downloaded one at a time, and the loaded cache is cleared in
		/// every outcome.
		/// </summary>
		public async Task OnFilesVersionReceived(bool isSuccess, List<UpdatedFile> updatedFiles)
		{
			if (isSuccess)
			{
				if (updatedFiles != null && updatedFiles.Count > 0)
				{
					// Tracks the highest version in the list; with versions 7, 9 and 8 the client
					// database version becomes 9.
					int updatedDatabaseVersion = 0;

					// Set versioned file update at true, if new version file to download.
					StandaloneVersionedFilesMap.IsUpdated = true;

					_updatingFilesFromServerCount = updatedFiles.Count;
					_updatingFilesFromServer = true;
					// The event is raised after the count and flag are set, so handlers can
					// already read UpdatingFilesFromServerCount.
					if (Utils.IsActionValid(ref _startUpdatingFilesFromServer))
						_startUpdatingFilesFromServer();

					// Target starts at the list size and received at zero; with three files of
					// which one is deleted, the target drops to 2 and two downloads reach done.
					FileCounter fileCounter = new FileCounter(_updatingFilesFromServerCount, 0);
					_updatingFilesFromServerCompletion = 0.0f;

					for (int i = 0; i < _updatingFilesFromServerCount; ++i)
					{
						UpdatedFile file = updatedFiles[i];
						if (file.Version > updatedDatabaseVersion)
							updatedDatabaseVersion = file.Version;

						bool alreadyPresent = StandaloneVersionedFilesMap._IsFilePresent(file.Name);
						// If deleted
						if (file.Deleted)
						{
							if (DebugMode)
								Logger.Log(this.GetType().Name, "Delete : " + file.Name);

							MetaFile fileManagerFile;
							// An entry already in the standalone map is taken from it with
							// GetFile; otherwise a new MetaFile is built from the server's id,
							// name and category.
							if (alreadyPresent)
							{
								fileManagerFile = StandaloneVersionedFilesMap.GetFile(file.Name);
							}
							else
							{
								fileManagerFile = new MetaFile(file.UniqueId, file.Name, file.Category);
							}
							AddDeletedFile(fileManagerFile);
							fileManagerFile.Dirty = IFileDirtyStatus.Deleted;

							// A deletion never reaches OnFileUpdated, so the done check is
							// repeated here; it sets the final state when the last outstanding
							// entry is a deletion.
							fileCounter.DecrementWanted();
							if (fileCounter.IsDone())
							{
								_updatingFilesFromServerCompletion = 1.0f;
								_updatingFilesFromServer = false;
								_state = FileManagerState.ReadyAndUpToDate;
							}
							continue;
						}

						if (DebugMode)
							Logger.Log(this.GetType().Name, "Download " + (alreadyPresent ? "" : "new") + ": " + file.Name);

						// Each download is awaited before the next entry is processed, so
						// downloads run one after another.
						await DownloadAndReplaceNfi(fileCounter, file);
					}

					if (DebugMode)
						Logger.Log(this.GetType().Name, string.Format("New Database Version {0} => {1}", StandaloneVersionedFilesMap.ClientDatabaseVersion, updatedDatabaseVersion));
					StandaloneVersionedFilesMap.ClientDatabaseVersion = updatedDatabaseVersion;

					fileCounter = null;
				}
				else
				{
					_updatingFilesFromServerCompletion = 1.0f;
					_updatingFilesFromServer = false;
					_state = FileManagerState.ReadyAndUpToDate;
				}
			}
			else
			{
				Logger.LogWarning(this.GetType().Name, "Unable to get files version");
				_updatingFilesFromServerCompletion = 1.0f;
				_updatingFilesFromServer = false;
				_state = FileManagerState.ReadyAndOutDated;
			}

			// Clearing the loaded cache forces later lookups to load files again instead of
			// returning content held from before the check.
			UnloadAllFilesFromLoadedCache();
		}

		private async Task DownloadAndReplaceNfi(FileCounter counter, UpdatedFile file)
		{
			IFile updatedFile = await _networkFileManager.DownloadFileAsync(file.Name, file.Category);
			// The downloaded file is stored locally as Clean before it is counted.
			Local.SaveLocalFile(updatedFile, IFileDirtyStatus.Clean);

			OnFileUpdated(updatedFile, counter);
		}

		private void OnFileUpdated(IFile file, FileCounter counter)
		{
			// The counter is incremented even when the download gave no file, so the batch can
			// still reach done.
			if (file != null)
				AddUpdatedFile(file);

			counter.Increment();
			// Computed against the possibly lowered target; after one deletion among four files, 2
			// received of a target of 3 gives about 0.67.
			_updatingFilesFromServerCompletion = (float)counter.Received / (float)counter.Wanted;

			if (counter.IsDone())
			{
				_state = FileManagerState.ReadyAndUpToDate;
				_updatingFilesFromServer = false;
			}
		}

		private void AddUpdatedFile(IFile updatedFile)
		{
			// Creates the category bucket on first use; the HashSet keeps the same file object
			// from appearing twice in a bucket.
			if (!_updatedFiles.ContainsKey(updatedFile.Category))
				_updatedFiles.Add(updatedFile.Category, new HashSet<IFile>());

			_updatedFiles[updatedFile.Category].Add(updatedFile);
		}

		private void AddDeletedFile(MetaFile deletedFile)
		{
			if (!_deletedFiles.ContainsKey(deletedFile.Category))
				_deletedFiles.Add(deletedFile.Category, new List<MetaFile>());

			_deletedFiles[deletedFile.Category].Add(deletedFile);
		}

		private void LoadVolatileFilesMap(ClientVersionStatus clientVersionStatus)
		{
			// Loads the volatile map from the versioned folder if its file exists; otherwise it
			// creates a new map and saves it at once.
			string volatileMapPath = GetPersistentDataFilePath(Paths.VersionedFilesFolderName, VolatileFilesMap.FilesMapName);
			if (FileUtils.IsFilePresent(volatileMapPath))
			{
				_volatileFilesMap = VolatileFilesMap.LoadFromPersistentData<VolatileFilesMap>(volatileMapPath);

				// A newer client version clears the loaded map and saves it back immediately.
				if (clientVersionStatus == ClientVersionStatus.NewVersionOnClient)
				{
					// Switch to new clientDatabaseVersion.
					_volatileFilesMap.Clear(false);
					SaveFilesMap(_volatileFilesMap);

					Logger.Log(GetType().Name, "New version on client, clear the volatile files map");
				}
			}
			else
			{
				if (DebugMode)
					Logger.Log(GetType().Name, "No volatile map found, creating a new one.");
				_volatileFilesMap = VolatileFilesMap.CreateInstance();
				SaveFilesMap(_volatileFilesMap);
			}
		}

		public void SaveAllFilesMaps()
		{
			if (CanWritePersistentData())
			{
				// SaveFilesMap writes only maps that are VolatileFilesMap instances, and always to
				// the volatile map path.
				SaveFilesMap(_volatileFilesMap);
				SaveFilesMap(StandaloneVersionedFilesMap);
			}
		}

		public void SaveVolatileFilesMap()
		{
			if (CanWritePersistentData())
				SaveFilesMap(_volatileFilesMap);
		}

		public void SaveFilesMap(IFilesMap filesMap)
		{
			if (filesMap is VolatileFilesMap && CanWritePersistentData())
				VersionedFilesMap.SaveToPersistentData(GetPersistentDataFilePath(Paths.VersionedFilesFolderName, VolatileFilesMap.FilesMapName), filesMap);
		}

		public void CreateFilesDirectory()
		{
			if (CanWritePersistentData())
			{
				// Passing an empty filename yields the versioned folder path itself, which is
				// created when missing.
				if (!Directory.Exists(GetPersistentDataFilePath(Paths.VersionedFilesFolderName, "")))
					Directory.CreateDirectory(GetPersistentDataFilePath(Paths.VersionedFilesFolderName, ""));
			}
		}

		public IFilesMap GetFilesMap(string fileName, bool alsoExcludedFiles = false, bool onlySelfFiles = false)
		{
			// The standalone map is checked first, with both filter flags applied only to it; the
			// volatile map is checked by name alone, and null means neither map knows the file.
			if (StandaloneVersionedFilesMap._IsFilePresent(fileName, alsoExcludedFiles, onlySelfFiles))
				return StandaloneVersionedFilesMap;

			if (_volatileFilesMap != null && _volatileFilesMap._IsFilePresent(fileName))
				return _volatileFilesMap;

			return null;
		}

		public IFilesMap GetFilesMap(string category)
		{
			// Same order as the name lookup: the standalone map wins when both handle the
			// category.
			if (StandaloneVersionedFilesMap._HandleCategory(category))
				return StandaloneVersionedFilesMap;

			if (_volatileFilesMap != null && _volatileFilesMap._HandleCategory(category))
				return _volatileFilesMap;

			return null;
		}

		public bool IsFilePresent(string fileName, bool alsoExcludedFiles = false, bool onlySelfFiles = false)
		{
			// Outside play mode only the standalone map from settings is consulted, since the
			// volatile map is loaded during network initialization.
			if (Application.isPlaying)
				return StandaloneVersionedFilesMap._IsFilePresent(fileName, alsoExcludedFiles, onlySelfFiles) ||
				   (_volatileFilesMap != null && _volatileFilesMap._IsFilePresent(fileName));
			else
				return StandaloneVersionedFilesMap._IsFilePresent(fileName, alsoExcludedFiles, onlySelfFiles);
		}

		public bool IsFileAvailable(string fileName, bool alsoExcludedFiles = false)
		{
			if (Application.isPlaying)
				return StandaloneVersionedFilesMap._IsFileAvailable(fileName, alsoExcludedFiles) ||
					(_volatileFilesMap != null && _volatileFilesMap._IsFileAvailable(fileName));
			else
				return StandaloneVersionedFilesMap._IsFileAvailable(fileName, alsoExcludedFiles);
		}

		public List<string> GetVersionedFilesNameFromCategory(string filesCategory, bool alsoExcludedFiles = false)
		{
			// The standalone map comes from FileSystemSettings; when it is null this throws
			// instead of returning an empty list.
			if (StandaloneVersionedFilesMap != null)
				return StandaloneVersionedFilesMap.GetFilesNameFromCategory(filesCategory, alsoExcludedFiles);
			else
				throw new UnityEngine.UnassignedReferenceException("FileManager : There is no versioned files map for current platform " + PlatformManager.Instance.CurrentPlatform.ToString() + " !");
		}

		public bool CheckUniqueIdsValidity(int[] UIDs)
		{
			// Returns true only when every candidate is greater than every existing UniqueId; with
			// existing ids 1 to 10, {11, 12} passes and {10, 12} fails, and an empty map or empty
			// array passes.
			IList<MetaFile> files = StandaloneVersionedFilesMap.GetFiles();
			for (int i = 0; i < files.Count; i++)
			{
				for (int j = 0; j < UIDs.Length; j++)
				{
					if (files[i].UniqueId >= UIDs[j])
						return false;
				}
			}
			return true;
		}

		public void AddFileToLoadedCache(IFile file)
		{
			if(file != null && Application.isPlaying)
				LoadedFiles.Add(file);
		}
		public bool TryGetFileInLoadedCache(string fileName, out IFile file)
		{
			// Linear search returning the first file whose Name matches; outside play mode it
			// always reports not found.
			if (Application.isPlaying)
			{
				foreach (var loadedFile in LoadedFiles)
				{
					if (loadedFile.Name == fileName)
					{
						file = loadedFile;

						return true;
					}
				}
			}
			file = null;

			return false;
		}

		public void UnloadAllFilesFromLoadedCache()
		{
			// Clears in both play and edit mode, unlike adding, which happens only while playing.
			LoadedFiles.Clear();
		}

		public bool TryUnloadFileFromLoadedCache(string fileName)
		{
			foreach (var loadedFile in LoadedFiles)
			{
				// Returns immediately after Remove, so the enumeration does not continue over the
				// modified set; only the first file with that name is removed.
				if (loadedFile.Name == fileName)
				{
					LoadedFiles.Remove(loadedFile);

					return true;
				}
			}

			return false;
		}

		public bool TryUnloadFileFromLoadedCache(IFile file)
		{
			// The file must not be null, since its Name is read to find the entry.
			return TryUnloadFileFromLoadedCache(file.Name);
		}

		#endregion
	}
}
