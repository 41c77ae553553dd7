/*
 * File synchronization contract: network initialization takes a version and a server-check flag.
 * It then answers whether files were updated or deleted, overall or per category, and raises an
 * event when updating from the server starts.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Core.FileSystem.Internal
{
    public interface IFileSynchronizer
    {
        FileSynchronizerState State { get; }

        event Action StartUpdatingFilesFromServer;

        void PerformFileManagerNetworkInitialization(int version, bool serverCheck);
        bool HasUpdatedFiles();
        bool HasDeletedFiles();
        bool AreFilesUpdated(string category);
        bool AreFilesDeleted(string category);
        HashSet<IFile> GetFilesUpdated(string category);
        List<MetaFile> GetFilesDeleted(string category);
    }
}
