using Drasario.Common;

namespace Drasario.Racing.Racer
{
    /// <summary>
    /// Stores all the analytics data relative to one racer.
    /// One instance per racer.
    /// </summary>
    public abstract class IRacerAnalyticsData : IDeletable
    {
        /// <summary>
        /// Each implementation releases its own per-racer analytics state.
        /// </summary>
        public abstract void Delete();
    }
}
