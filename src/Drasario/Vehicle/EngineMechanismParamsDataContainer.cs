/*
 * Turns a fractional level into engine scale factors by blending two stored parameter sets. Each
 * Compute method asks ComputeIndexAndRatio for the two bracketing entries and a ratio, then
 * linearly interpolates one property between them.
 */
using Drasario.DOTS;
using Unity.Mathematics;

namespace Drasario.Vehicle
{
    public class EngineMechanismParamsDataContainer : ParamsDataContainer<EngineMechanismParamsData>
    {
        #region Methods

        /// <summary>
        /// math.lerp gives start + (end - start) * ratio: with RpmScale 1.0 at the start entry, 2.0
        /// at the end entry and a ratio of 0.25, the result is 1.25.
        /// </summary>
        internal float ComputeRpmScale(float level) 
        {
            ComputeIndexAndRatio(level, out int startLevelId, out int endLevelId, out float ratio);
            return math.lerp(GeParamsData(startLevelId).RpmScale, GeParamsData(endLevelId).RpmScale, ratio);
        }

        internal float ComputeLowRpmTorqueCurveScale(float level)
        {
            ComputeIndexAndRatio(level, out int startLevelId, out int endLevelId, out float ratio);
            return math.lerp(GeParamsData(startLevelId).LowRpmTorqueCurveScale, GeParamsData(endLevelId).LowRpmTorqueCurveScale, ratio);
        }

        internal float ComputeHighRpmTorqueCurveScale(float level)
        {
            ComputeIndexAndRatio(level, out int startLevelId, out int endLevelId, out float ratio);
            return math.lerp(GeParamsData(startLevelId).HighRpmTorqueCurveScale, GeParamsData(endLevelId).HighRpmTorqueCurveScale, ratio);
        }

        #endregion Methods
    }
}
