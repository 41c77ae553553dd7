namespace Drasario.Core.Savegame
{
    /// <summary>
    /// Success is the first member, so a default value reads as success.
    /// </summary>
    public enum LoadResult
    {
        Success,
        NoFile,
        NotMounted,
        Error,
        NotAvailable,
        UnsupportedType,
        JSONParsingError,
        Cancelled,
        /// <summary>The file exists but holds nothing.</summary>
        Empty,
    }
}
