namespace Drasario.Core.Network
{
    /// <summary>
    /// Stored in a byte, so values must stay within 0 to 255.
    /// </summary>
    public enum RequestConfiguration : byte
    {
        None = 0,
        Json = 1,
        Upload = 2,

        /// <summary>The configuration a request gets when it names none: a plain request.</summary>
        Default = None,
        /// <summary>A request that posts a JSON body and reads a JSON answer.</summary>
        Post = Json,
    }
}
