/*
 * Serializable MinSubPI and MaxSubPI bounds, MinValue and MaxValue bounds, and a Weight.
 */
using System;

namespace Drasario.Racing.Vehicle.Statistics
{
    [Serializable]
    public struct SubPIConfiguration
    {
        public float MinSubPI;
        public float MaxSubPI;
        public float MinValue;
        public float MaxValue;
        public float Weight;
    }
}
