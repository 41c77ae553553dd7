namespace Drasario.Core.Network
{
    /// <summary>
    /// Functional errors of the server's asset catalog: the client's core or content version is out
    /// of the range the server serves (see FunctionalErrorCode for the ranges).
    /// </summary>
    public enum AssetCatalogFunctionalErrorCode
    {
        OutOfCoreVersionRange = 3000,
        OutOfContentVersionRange = 3001,
    }
}
