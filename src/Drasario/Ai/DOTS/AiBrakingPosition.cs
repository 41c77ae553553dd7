using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// <para>Single Entity component containing the braking strategy point's required data.</para>
    /// <para>Used by the Ai to set it's braking strategy on curves and for the UI to display it.</para>
    /// </summary>
    public struct AiBrakingPosition : IComponentData
    {
        /// <summary>
        /// Mathematical t value [0-1] in the curved line.
        /// If the vehicle is within a t interval of the braking decision in the line, then apply brakes.
        /// </summary>
        public float value;
    }
}
