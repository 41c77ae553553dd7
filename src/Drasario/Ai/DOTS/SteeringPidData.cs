/*
 * Component holding the steering PID's error, integral error and output.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SteeringPidData : IComponentData, IQueryTypeParameter
    {
        public float error;
        public float integralError;
        public float output;
    }
}
