namespace Drasario.Core.Network
{
    /// <summary>
    /// Functional errors of the server's session module (see FunctionalErrorCode for the ranges).
    /// </summary>
    public enum ModuleFunctionalErrorCode
    {
        InvalidSessionToken = 2000,
    }
}
