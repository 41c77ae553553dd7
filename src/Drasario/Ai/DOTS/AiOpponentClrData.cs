/*
 * Holds per-opponent CLR sampling state; the constructor rounds a sampling period up to a whole
 * number of avoidance updates.
 */
using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentClrData : IComponentData, IQueryTypeParameter
    {
        public float currentCLR;
        public float previousCLR;
        public int clrDistancesCount;
        public int clrIndexOffset;
        public int currentDistanceIndex;
        public float realClrSamplingPeriod;
        
        public AiOpponentClrData(float avoidanceUpdateRate, float clrSamplingPeriod)
        {
            currentCLR = 0.0f;
            previousCLR = 0.0f;
            currentDistanceIndex = 0;

            // Example: period 0.25 and rate 0.1 give offset ceil(2.5)=3, a real period of 0.3, and
            // a count of max(5,6)=6.
            clrIndexOffset = (int) math.ceil(clrSamplingPeriod / avoidanceUpdateRate);
            realClrSamplingPeriod = clrIndexOffset * avoidanceUpdateRate;
            clrDistancesCount = math.max(clrIndexOffset + 2, clrIndexOffset * 2);
        }
    }
}
