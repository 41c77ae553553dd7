using Drasario.Common;

using UnityEngine;

namespace Drasario.Core.FileSystem
{
	/// <summary>
	/// Project settings asset holding the standalone versioned files map and a debug flag.
	/// </summary>
	public class FileSystemSettings : SingletonScriptableObject<FileSystemSettings>
	{
		//==================================================================================================================
		//	Serialized Fields
		//==================================================================================================================

		/// <summary>
		/// At runtime on Standalone build, this is the source of truth that is used to know which version of files
		/// the app has to load from PACKAGE. It must be the same as IN PACKAGE VERSIONED FILE MAP
		/// </summary>
		[SerializeField]
		private VersionedFilesMap _standaloneVersionedFilesMap;

		/// <summary>
		/// Separate from DatabaseManager's own debug flag; each is read on its own.
		/// </summary>
		[SerializeField] private bool _debugMode;


		public bool DebugMode
		{
			get { return _debugMode; }
		}

		/// <summary>
		/// Returns the serialized map as is; null if the asset has none assigned.
		/// </summary>
		public VersionedFilesMap StandaloneVersionedFilesMap
		{
			get { return _standaloneVersionedFilesMap; }
		}


		//------------------------------------------------------
		protected override void OnEnable()
		{
			base.OnEnable();
		}


	}
}
