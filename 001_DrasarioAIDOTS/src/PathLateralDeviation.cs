using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Previous value kept for per-frame change limiting.
    /// </summary>
    public struct PathLateralDeviation : IComponentData, IQueryTypeParameter
    {
        public float value;
        public float previousValue;
    }
}
