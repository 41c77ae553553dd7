using Drasario.Common;

using UnityEngine;

namespace Drasario.Core.FileSystem
{
	public class FileSystemManager : IGenericManager<FileSystemManager>
	{
		//==================================================================================================================
		//	Unity life flow
		//==================================================================================================================

		protected override void OnDisable()
		{
			// Saving is skipped in edit mode so disabling in the editor writes no files map.
			if (Application.isPlaying)
			{
				TrueSingleton<FileSystemSingleton>.Instance.SaveVolatileFilesMap();
			}

			base.OnDisable();
		}

		private void OnApplicationPause(bool paused)
		{
			// In case build is killed in the background, at least we save that we already loaded the given files at least once.
			if (paused)
			{
				// Only going to the background saves; resuming does nothing.
				TrueSingleton<FileSystemSingleton>.Instance.SaveVolatileFilesMap();
			}
		}

		private void OnApplicationQuit()
		{
			// Saved again at quit; the disable hook may save too, so saving must tolerate repeats.
			TrueSingleton<FileSystemSingleton>.Instance.SaveVolatileFilesMap();
		}
	}
}
