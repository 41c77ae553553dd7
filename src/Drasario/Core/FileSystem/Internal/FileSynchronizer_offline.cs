/*
 * An IFileSynchronizer that always reports itself ready and up to date, lists no updated or
 * deleted files, and does nothing on network initialization except raise its start event.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;


namespace Drasario.Core.FileSystem.Internal
{
    public class FileSynchronizer_offline : IFileSynchronizer
    {
        public FileSynchronizerState State
        {
            get { return FileSynchronizerState.ReadyAndUpToDate; }
        }

        private Action _startUpdatingFilesFromServerEvent;
        public event Action StartUpdatingFilesFromServer
        {
            // Removing the handler before adding it means a handler subscribed twice is still
            // invoked only once per raise.
            add { _startUpdatingFilesFromServerEvent -= value; _startUpdatingFilesFromServerEvent += value; }
            remove { _startUpdatingFilesFromServerEvent -= value; }
        }

        /// <summary>
        /// The version and serverCheck arguments are ignored; subscribers are notified immediately
        /// and no other work is done.
        /// </summary>
        public void PerformFileManagerNetworkInitialization(int version, bool serverCheck)
        {
            if (_startUpdatingFilesFromServerEvent != null)
                _startUpdatingFilesFromServerEvent.Invoke();
        }

        public bool HasUpdatedFiles() { return false; }

        public bool HasDeletedFiles() { return false; }

        public bool AreFilesUpdated(string category) { return false; }

        public bool AreFilesDeleted(string category) { return false; }

        /// <summary>
        /// Each call returns a new empty collection rather than null, so callers can iterate the
        /// result directly.
        /// </summary>
        public HashSet<IFile> GetFilesUpdated(string category)
        {
            return new HashSet<IFile>();
        }

        public List<MetaFile> GetFilesDeleted(string category)
        {
            return new List<MetaFile>();
        }
    }
}
