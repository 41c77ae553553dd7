namespace Drasario.Core.Savegame
{
    /// <summary>
    /// Success is the first member, so a default value reads as success.
    /// </summary>
    public enum SaveResult
    {
        Success,
        NotMounted,
        Error,
        NotAvailable,
        UnsupportedType,
        GhostTooBig,
        SaveNotAuthorized,
        /// <summary>The platform refuses the save: no local storage, or saving not authorized.</summary>
        PlatformError
    }
}
