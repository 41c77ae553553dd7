/*
 * Answers state and per-category updated or deleted file queries by forwarding every call to an
 * internal IFileSynchronizer, which the constructor always sets to the offline implementation. The
 * component subscribes to the internal object's start event and re-raises it through its own
 * event. It removes that subscription in OnDestroy before the base cleanup. It also runs in edit
 * mode.
 */
using System;
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core.FileSystem.Internal;

using UnityEngine;

namespace Drasario.Core.FileSystem
{
	[ExecuteInEditMode]
	public class FileSynchronizer : IGenericManager<FileSynchronizer>
		, IFileSynchronizer
	{
		//==================================================================================================================
		//	Internal states
		//==================================================================================================================

		private IFileSynchronizer _internal;

		/// <summary>
		/// Backing delegate for StartUpdatingFilesFromServer; it stays null until a handler is
		/// added.
		/// </summary>
		private Action _startUpdatingFilesFromServerEvent;


		//==================================================================================================================
		//	Public API
		//==================================================================================================================

		/// <summary>
		/// Event broadcasted whenever the FileSynchronizer starts requesting file updates from the server.
		/// </summary>
		public event Action StartUpdatingFilesFromServer
		{
			add
			{
				// Removing before adding makes subscription idempotent: adding the same handler
				// twice still leaves one copy, so it fires once for each start.
				_startUpdatingFilesFromServerEvent -= value;
				_startUpdatingFilesFromServerEvent += value;
			}
			remove
			{
				_startUpdatingFilesFromServerEvent -= value;
			}
		}

		public FileSynchronizerState State
		{
			get { return _internal.State; }
		}


		//==================================================================================================================
		//	Unity Life Flow
		//==================================================================================================================

		public FileSynchronizer()
		{
            // Created in the constructor, so it exists before any Unity callback, and each query
            // below reaches this offline implementation.
            _internal = new FileSynchronizer_offline();

			_internal.StartUpdatingFilesFromServer += OnFileUpdateFromServerStarted;
		}

		protected override void OnDestroy()
		{
			// Removes the handler added in the constructor, so the internal synchronizer holds no
			// delegate to this component after destruction.
			_internal.StartUpdatingFilesFromServer -= OnFileUpdateFromServerStarted;

			base.OnDestroy();
		}


		//==================================================================================================================
		//	Public API
		//==================================================================================================================

		/// <summary>
		/// Initializes the filesystem.
		/// </summary>
		public void PerformFileManagerNetworkInitialization(int version, bool serverCheck)
		{
			// Returns nothing, so callers see its outcome only through HasUpdatedFiles,
			// HasDeletedFiles and the category queries below.
			_internal.PerformFileManagerNetworkInitialization(version, serverCheck);
		}

		public bool HasUpdatedFiles()
		{
			return _internal.HasUpdatedFiles();
		}

		public bool HasDeletedFiles()
		{
			return _internal.HasDeletedFiles();
		}

		public bool AreFilesUpdated(string category)
		{
			return _internal.AreFilesUpdated(category);
		}

		public bool AreFilesDeleted(string category)
		{
			return _internal.AreFilesDeleted(category);
		}

		public HashSet<IFile> GetFilesUpdated(string category)
		{
			return _internal.GetFilesUpdated(category);
		}

		public List<MetaFile> GetFilesDeleted(string category)
		{
			return _internal.GetFilesDeleted(category);
		}

		//==================================================================================================================
		//	Internal Utilities
		//==================================================================================================================

		private void OnFileUpdateFromServerStarted()
		{
			// Nothing is raised when no outside handler is attached.
			if (_startUpdatingFilesFromServerEvent != null)
			{
				_startUpdatingFilesFromServerEvent();
			}
		}
	}
}
