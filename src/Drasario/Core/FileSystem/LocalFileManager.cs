using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Drasario.Common;
using UnityEngine;
using Drasario.Libraries.Network;
using UnityEngine.Networking;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.FileSystem
{
	public class LocalFileManager
	{
		private FileSystemSingleton _fileManager;

		public LocalFileManager(FileSystemSingleton fileManager)
		{
			_fileManager = fileManager;
		}
		
		public bool TryDeleteLocalFile(string fileName)
		{
			// An empty name counts as success and deletes nothing.
			if (fileName.Length > 0)
			{
				//IMPORTANT : Remove the file from the loaded cache 
				_fileManager.TryUnloadFileFromLoadedCache(fileName);
				// The map is looked up by file name here, while creation looks it up by category.
				IFilesMap filesMap = _fileManager.GetFilesMap(fileName);

				if (filesMap != null)
				{
					if (filesMap._IsFilePresent(fileName))
					{
						string filePath = FileSystemSingleton.GetDiskVersionedFilePath(fileName, filesMap);
						// The disk copy is removed before the registry entry, because the path is
						// built from the map.
						FileUtils.TryDeleteFromDisk(filePath);

						filesMap.TryRemove(fileName);
						// Returns false when no map knows the name; that case is expected for
						// batch removals.
						filesMap.SaveAsset();
						return true;
					}
				}

				//It's normal : There are a lot of files in files map in the OBJ collection, so it try to remove all of them
				return false;
			}

			return true;
		}

		public bool TryDeleteLocalFile(IFile file)
		{
			return TryDeleteLocalFile(file.Name);
		}

		//Create a local COPY of the file, This method is only called when the files doesn't already exist
		public IFile CreateLocalFile(string fileName, string fileCategory, bool saveFile)
		{
			// The map is chosen by category, since a new file is not yet known by name.
			IFilesMap filesMap = _fileManager.GetFilesMap(fileCategory);
			IFile file = new IFile(fileName, fileCategory, 0);

			if (saveFile)
			{
				// The file is registered only if it was actually written, marked Dirty so it
				// counts as changed locally.
				if (SaveFileToDisk(file))
				{
					filesMap.TryRegisterFile(file.Name, file.UniqueId, file.HeaderVersion, file.Category, IFileDirtyStatus.Dirty);
					filesMap.SaveAsset();
				}
			}

			return file;
		}

		public async Task<Tuple<IFile, bool>> GetOrCreateFileAsync(string fileName, string fileCategory, bool saveFile)
		{
			// Tries the map for the name first, then falls back to the map for the category.
			IFilesMap filesMap = GetFilesMap(fileName, fileCategory);
			var filePath = Drasario.Core.FileSystem.FileSystemSingleton.GetUrlDiskVersionedFilePath(fileName, filesMap);
			IFile file = null;
			bool isFileCreation = false;

			// Volatile files need both a registry entry and a file on disk before the stored copy
			// is reused; otherwise a new one is created.
			if (filesMap.IsVolatile())
			{
				//We check for the file present in cache or present in the storage first
				if (_fileManager.IsFileAvailable(fileName) && FileUtils.IsFilePresent(filePath))
				{
					file = await GetFileAsync(fileName);
				}
				else
				{
					// IMPORTANT : If we try to download a file from the API which doesn't exist or in which we have no access
					// It'll be sent to us as an empty model (no name, no version ...). In that case as there is no files local get created
					//    and it's not a problem ONLY because we set the name of the file at the begin of the function.
					file = CreateLocalFile(fileName, fileCategory, saveFile);
					isFileCreation = true;

					// We need to add the file to the cache so it can be loaded after
					OnFileAsyncLoaded(file, saveFile);
				}
			}
			else if ((FileSystemSingleton.IsStandalone() == false) && (_fileManager.IsFileAvailable(fileName)))
			{
				//We don't want to dowload a versioned file from the editor, so we first search inside the existing cache
				file = await GetFileAsync(fileName);
			}
			else
			{
				// IMPORTANT : If we try to download a file from the API which doesn't exist or in which we have no access
				// It'll be sent to us as an empty model (no name, no version ...). In that case as there is no files local get created
				//    and it's not a problem ONLY because we set the name of the file at the begin of the function.
				file = CreateLocalFile(fileName, fileCategory, saveFile);
				isFileCreation = true;

				// We need to add the file to the cache so it can be loaded after
				OnFileAsyncLoaded(file, saveFile);
			}

			// Item2 tells callers whether the file was newly created, so they can delete it if a
			// later download fails.
			return new Tuple<IFile, bool>(file, isFileCreation);
		}

		// Try to load the file from cache : Otherwise load it from files id or path if specified
		public async Task<IFile> GetFileAsync(string fileName, bool alsoExcludedFiles = false)
		{
			IFile file;

			// A cache hit returns at once; an unregistered name logs a warning and returns null.
			if (_fileManager.TryGetFileInLoadedCache(fileName, out file) == false)
			{
				//If file is not already in cache, check that it is present in FileManager
				if (_fileManager.IsFileAvailable(fileName, alsoExcludedFiles))
				{
					//Retrieved file is null or incomplete or do not exist in cache
					//Load the file
					var filesMap = _fileManager.GetFilesMap(fileName, alsoExcludedFiles);
					var filePath = FileSystemSingleton.GetUrlDiskVersionedFilePath(fileName, filesMap);
					file = await StartLoadFileTask(filePath, filesMap.IsVersioned());
					
					OnFileAsyncLoaded(file, true);
				}
				else
				{
					Logger.LogWarning(this.GetType().Name, "Your file is not registered in any files map: " + fileName);
				}
			}

			return file;
		}
		
		public static async Task<byte[]> LoadStreamedRawDataAtPathAsync(string filePath)
		{
			byte[] bytes = null;

			// Paths containing "://" are fetched by web request; any other path is read from disk,
			// and null is returned if it is missing.
			if (filePath.Contains("://"))
			{
				using (var www = UnityWebRequest.Get(filePath))
				{
					await www.SendWebRequest();

					if (www.error != null)
					{
						Logger.LogWarning(nameof(IFile), $"Error in loading {filePath} - {www.error}");
					}
					else
					{
						bytes = www.downloadHandler.data;
					}
				}
			}
			else if (FileUtils.IsFilePresent(filePath))
			{
				bytes = FileUtils.ReadBytesFromDisk(filePath);
			}

			return bytes;
		}
		
		public void OnFileAsyncLoaded(IFile file, bool saveFile)
		{
			if (file != null)
			{
				_fileManager.AddFileToLoadedCache(file);

				if (saveFile)
				{
					IFilesMap filesMap = GetFilesMap(file.Name, file.Category);

					if (filesMap != null)
					{
						//We update metafile if already present. We will automatically update the version/category if it changed
						filesMap.TryUpdateFile(file.Name, file.UniqueId, file.HeaderVersion, file.Category,
							filesMap.GetDirtyStatus(file.Name));
					}
					else
					{
						Logger.LogError(GetType().Name, $"Cannot get files map for {file.Name} of category {file.Category}");
					}
				}
			}
		}

		async Task<IFile> StartLoadFileTask(string filePath, bool streamingLoading)
		{
			// LoadingFiles counts loads in progress; an exception during the load would leave it
			// raised.
			_fileManager.LoadingFiles++;
			IFile file = null;

			if (streamingLoading)
			{
				if (_fileManager.DebugMode)
				{
					Logger.Log(GetType().Name, $" Load streamed file : {filePath}");
				}
				file = await IFile.LoadStreamedFileAtPathAsync(filePath);
			}
			else
			{
				if (_fileManager.DebugMode)
				{
					Logger.Log(GetType().Name, $" Load direct file : {filePath}");
				}
				file = IFile._LoadDirectFileAtPath(filePath);
			}

			_fileManager.LoadingFiles--;

			return file;
		}

		public void SaveLocalFile(IFile file, IFileDirtyStatus dirty = IFileDirtyStatus.Dirty)
		{
			if (_fileManager.IsFilePresent(file.Name))
			{
				// A known file updates its existing map; an unknown one is registered in the map
				// for its category.
				_fileManager.GetFilesMap(file.Name).TryUpdateFile(file.Name, file.UniqueId, file.HeaderVersion, file.Category, dirty);
			}
			else
			{
				_fileManager.GetFilesMap(file.Category).TryRegisterFile(file.Name, file.UniqueId, file.HeaderVersion, file.Category, dirty);
			}

			SaveFileToDisk(file);
		}

		bool SaveFileToDisk(IFile file)
		{
			IFilesMap filesMap = GetFilesMap(file.Name, file.Category);

			// Writes are allowed for volatile files when persistent data is writable, and for any
			// file outside standalone.
			if ((filesMap.IsVolatile() && FileSystemSingleton.CanWritePersistentData())
				|| (FileSystemSingleton.IsStandalone() == false))
			{
				string filePath = FileSystemSingleton.GetDiskVersionedFilePath(file.Name, filesMap);
				FileUtils.CreateDirectory(Path.GetDirectoryName(filePath));
				IFile._SaveToDisk(filePath, file);
				return true;
			}

			if (_fileManager.DebugMode)
			{
				if (filesMap.IsVolatile())
				{
					Logger.LogWarning(GetType().Name, "Cannot save a volatile file as we cannot write on persistent data : " + file.Name);
				}
				else if (FileSystemSingleton.CanWritePersistentData() == false && FileSystemSingleton.IsStandalone())
				{
					Logger.LogWarning(GetType().Name, "Cannot save a versioned file on standalone : " + file.Name);
				}
			}

			return false;
		}

		private IFilesMap GetFilesMap(string name, string category)
		{
			IFilesMap filesMap = _fileManager.GetFilesMap(name);
			if (filesMap == null)
			{
				filesMap = _fileManager.GetFilesMap(category);
			}

			return filesMap;
		}
	}
}
