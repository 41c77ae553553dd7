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
    }
}
