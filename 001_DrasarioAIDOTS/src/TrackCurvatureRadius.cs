using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// signCoef gives turn direction.
    /// </summary>
    public struct TrackCurvatureRadius : IComponentData, IQueryTypeParameter
    {
        public float targetCurvatureRadius;
        public float signCoef;
    }
}
