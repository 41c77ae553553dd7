namespace Drasario.Core.FileSystem
{
    /// <summary>
    /// Values are spaced by 10, leaving room for states in between; the suffixes show each state's
    /// file name marker.
    /// </summary>
    public enum IVersionedFileState : byte
    {
        /// <summary>File is a root file</summary>
        Root = 0,
        /// <summary>File is an inherited file (__i).</summary>
        Inherited = 10,
        /// <summary>File is an excluded file (__e).</summary>
        Excluded = 20,
        /// <summary>File is an overridden file (__o).</summary>
        Overridden = 30,
        /// <summary>Unknown state.</summary>
        Unknown = 40,
    }

    /// <summary>
    /// Deleted means removed on the server, not locally.
    /// </summary>
    public enum IFileDirtyStatus : byte
    {
        /// <summary>File is up to date.</summary>
        Clean = 0,
        /// <summary>File is not up to date.</summary>
        Dirty = 10,
        /// <summary>File has been deleted on the server.</summary>
        Deleted = 20
    }

    /// <summary>
    /// OutDated means ready, with newer server data available.
    /// </summary>
    public enum FileManagerState
    {
        NotReady,
        ReadyAndUpToDate,
        ReadyAndOutDated
    }

    public enum FileSynchronizerState
    {
        NotReady,
        ReadyAndUpToDate,
        ReadyAndOutDated
    }
}
