namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    /// <summary>
    /// Scales the maximum lateral deviation change speed.
    /// </summary>
    public struct MaxPathLateralDeviationChangeSpeedCoef : IComponentData, IQueryTypeParameter
    {
        public float value;
    }
}
