/*
 * Component holding an animation curve for the steering target coefficient from curvature radius.
 */
using Drasario.DOTS;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SteeringTargetCoefFromCurvatureRadiusCurveContainer : IComponentData, IQueryTypeParameter
    {
        public AnimationCurve curve;
    }
}
