namespace Drasario.Core.Network
{
    /// <summary>
    /// Functional errors of the server itself, raised as int codes through
    /// INetworkManager.RaiseFunctionalError; each error family keeps its own range of codes.
    /// </summary>
    public enum FunctionalErrorCode
    {
        UnknownServerState = 1000,
        ServerInMaintenance = 1001,
        ServerOffline = 1002,
    }
}
