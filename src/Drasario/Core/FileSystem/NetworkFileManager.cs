/*
 * Downloads a file's contents through NFIDownloader and places the result in the loaded cache of
 * FileSystemSingleton. A file already in the cache gets its bytes refreshed in place. Otherwise
 * LocalFileManager finds or creates the file, and the creation flag is passed along so that a
 * failed download deletes a file that was only just created.
 */
using Drasario.Common;
using Drasario.Core.Network;
using Drasario.Libraries.Network;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.FileSystem
{
	public class NetworkFileManager
	{
		private FileSystemSingleton _fileManager;
		private VersionedFilesMap VersionedMap => _fileManager.StandaloneVersionedFilesMap;
		private VolatileFilesMap VolatileMap => _fileManager.VolatileFilesMap;
		private FileManagerService FileManagerService => TrueSingleton<FileManagerService>.Instance;

		public NetworkFileManager(FileSystemSingleton fileManager)
		{
			_fileManager = fileManager;
		}

		/// <summary>
		/// Download the entire file. It is only use for Volatile files
		/// </summary>
		/// <param name="fileName">the name of the file to download</param>
		/// <returns></returns>
		public async Task<IFile> DownloadFileAsync(string fileName, string fileCategory)
		{
			IFile file;
			// A cached file is downloaded with isFileCreation false, so a failed download never
			// deletes it.
			if (_fileManager.TryGetFileInLoadedCache(fileName, out file))
			{
				await DownloadFileAsync(file);
				return file;
			}

			var result =
				await _fileManager.Local.GetOrCreateFileAsync(fileName, fileCategory, false);

			file = result.Item1;
			await DownloadFileAsync(file, result.Item2);
			return file;
		}

		async Task DownloadFileAsync(IFile file, bool isFileCreation = false)
		{
			var bytes = await NFIDownloader.DownloadNfi(file.Name);

			bool isSuccess = false;
			// A null byte array counts as failure, and BytesContent keeps its previous value.
			if (bytes == null)
			{
				Logger.LogError(GetType().Name, "Failed to download file bytes for " + file.Name);
			}
			else
			{
				isSuccess = true;
				file.BytesContent = bytes;
			}

			OnFileDownloaded(file, isSuccess, isFileCreation);
		}

		private void OnFileDownloaded(IFile fileLoaded, bool isSuccess, bool isFileCreation)
		{
			if (!isSuccess)
			{
				// Only a file created for this download is deleted on failure; an existing file is
				// kept.
				if (fileLoaded != null && isFileCreation)
				{
					_fileManager.Local.TryDeleteLocalFile(fileLoaded.Name);
				}
			}
			else
			{
				_fileManager.AddFileToLoadedCache(fileLoaded);
			}
		}

		/// <summary>
		/// Works like OnFileDownloaded and also calls the callback when one is given, passing false
		/// when the download failed.
		/// </summary>
		public void OnPublicFileDownloaded(IFile file, bool isSuccess, bool isFileCreation,
			FileProcessAsyncCallback callback, object customData)
		{
			if (isSuccess == false)
			{
				if (isFileCreation && file != null)
				{
					_fileManager.Local.TryDeleteLocalFile(file.Name);
				}
				if (callback != null)
				{
					callback.Call(file, false, isFileCreation);
				}
			}
			else
			{
				_fileManager.AddFileToLoadedCache(file);
				if (callback != null)
				{
					callback.Call(file, isSuccess, isFileCreation);
				}
			}
		}
	}

	public sealed class UploadNfiResult
	{
		public bool Success;
		public IFile File;
		public bool Deleted;
	}
}
