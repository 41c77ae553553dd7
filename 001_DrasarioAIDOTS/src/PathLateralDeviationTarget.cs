using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Previous target kept to limit target change per frame.
    /// </summary>
    public struct PathLateralDeviationTarget : IComponentData, IQueryTypeParameter
    {
        public float value;
        public float previousValue;
    }
}
