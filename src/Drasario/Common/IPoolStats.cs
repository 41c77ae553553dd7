namespace Drasario.Common
{
    /// <summary>
    /// Marks a pool (the frame pools) whose use can be reported.
    /// </summary>
    public interface IPoolStats
    {
    }
}
