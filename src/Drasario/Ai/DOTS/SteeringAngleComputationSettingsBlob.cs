/*
 * Steering angle settings: straight-line angle and sign limits, a float2 angle reduction ratio
 * range and a threshold. It also holds the PID output minimum, the output-to-angle ratio and a PID
 * enable flag.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct SteeringAngleComputationSettingsBlob
    {
        public float maxAngleForStraightLine;
        public float maxSignCoefForStraightLine;
        public float2 pseudoStraightLineAngleReductionRatioRange;
        public float straightLineSteeringAngleThreshold;

        public float minAbsPidOutputToUse;
        public float steeringPidOutputToAngleRatio;
        public bool useSteeringPid;
    }
}
