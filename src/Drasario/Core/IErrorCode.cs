namespace Drasario.Core
{
    /// <summary>
    /// An error code shown to the player by the system messaging; the platform kinds add their own data.
    /// </summary>
    public interface IErrorCode
    {
    }
}
