namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    internal struct RawPathFollowingPedalsTargets: IComponentData
    {
        /// <summary>
        /// Marks targets as not yet computed; the zero pedals must not be used while
        /// hasComputedValues is false.
        /// </summary>
        public static readonly RawPathFollowingPedalsTargets INVALID = new RawPathFollowingPedalsTargets
        {
            brakingPosition = 0f,
            throttlePosition = 0f,
            hasComputedValues = false,
        };
        
        /// <summary>
        /// Per-entity pedal targets written by path following; they may hold the previous frame's
        /// data until recomputed.
        /// </summary>
        public float throttlePosition;
        public float brakingPosition;
        /// <summary>
        /// Until computation has happened, the values are invalid, as they have the data from the previous frame.
        /// </summary>
        public bool hasComputedValues;

        public RawPathFollowingPedalsTargets(float throttlePosition, float brakingPosition, bool hasComputedValues)
        {
            this.throttlePosition = throttlePosition;
            this.brakingPosition = brakingPosition;
            this.hasComputedValues = hasComputedValues;
        }
    }
}
