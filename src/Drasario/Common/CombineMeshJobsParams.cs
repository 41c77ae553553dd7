namespace Drasario.Common
{
    /// <summary>
    /// Parameters shared by the CombineMeshJob batch of one merge. Each job carries its own
    /// transform, offset and arrays, so nothing is shared yet.
    /// </summary>
    public struct CombineMeshJobsParams
    {
    }
}
