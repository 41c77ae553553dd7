using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Buffer element, representing the heatmap of attraction for each driver.
    /// </summary>
    [InternalBufferCapacity(64)]
    public struct AttractionMapElement : IBufferElementData, IHeatmapElement
    {
        public ushort attractionValue;

        public AttractionMapElement(ushort value) { attractionValue = value;}

        public ushort value
        {
            get => attractionValue;
        }

        /// <summary>
        /// Add a normalized value to this attraction element.
        /// All values must between 0.0f & 1.0f.
        /// Result will be clamped.
        /// </summary>
        /// <param name="value">The attraction, expected to be normalized.</param>
        public void AddNormalizedAttraction(float value)
        {
            // Summed in int so the addition cannot wrap before being capped at ushort.MaxValue.
            int r = attractionValue + HeatMapHelpers.ComputeHeatmapValueFromRatio(value);
            attractionValue = (ushort)math.min(r,ushort.MaxValue);
        }
        
        /// <summary>
        /// Add a raw value to this attraction element.
        /// </summary>
        /// <param name="value">The attraction, expected to be raw.</param>
        public void AddRawAttraction(ushort value)
        {
            // Overwrites the current value instead of adding to it, unlike
            // AddNormalizedAttraction.
            attractionValue = value;
        }
    }

    /// <summary>
    /// Buffer element, representing the heatmap of repulsion for each driver.
    /// </summary>
    [InternalBufferCapacity(64)]
    public struct RepulsionMapElement : IBufferElementData, IHeatmapElement
    {
        /// <summary>
        /// The cumulated repulsion, how much the element is repulsive.
        /// </summary>
        private ushort cumulatedRepulsionValue;

        /// <summary>
        /// Read-only: repulsion only changes through the constructor and the Add methods.
        /// </summary>
        public ushort value => cumulatedRepulsionValue;

        /// <summary>
        /// Create a new RepulsionMapElement instance.
        /// The three first parameters are the base repulsion values to compute this element base repulsion.
        /// All values are expected to be normalized.
        /// </summary>
        /// <param name="ttcInfluence">The TTC influence, repulsion caused by the opponent TTC with the query behaviour ego.</param>
        /// <param name="sideInfluence">The side influence, repulsion caused by opponent side with the query behaviour ego.</param>
        /// <param name="distanceInfluence">The distance influence, repulsion caused by opponent distance (in 3D) with the query behaviour ego.</param>
        /// <param name="influencerRepulsion">
        /// The extra repulsion, repulsion caused by the opponent itself. Let the opponent repulsive itself even if no TTC, side
        /// nor distance exists. Note: This value should only be set to a non-zero value if on needed. It should be avoid, as the opponent would
        /// directly repulse its ego."
        /// </param>
        public RepulsionMapElement(
            float ttcInfluence,
            float sideInfluence,
            float distanceInfluence,
            float influencerRepulsion)
        {
            // The opponent's own repulsion is added on top of the TTC, side and distance value, so
            // it applies even when those three are zero.
            ushort influencerRep = HeatMapHelpers.ComputeHeatmapValueFromRatio(influencerRepulsion);
            // This sum is capped with the same min clamp used by the Add methods, so it saturates at
            // ushort.MaxValue.
            cumulatedRepulsionValue =
                (ushort)math.min(HeatMapHelpers.ComputeHeatmapValue(ttcInfluence, sideInfluence, distanceInfluence) +
                         influencerRep, ushort.MaxValue);
        }

        /// <summary>
        /// Add a normalized repulsion value to this.
        /// Value is expected between 0.0f & 1.0f. End result is clamped.
        /// </summary>
        /// <param name="normalizedRepulsion">Repulsion value，normalized, to add.</param>
        public void AddNormalizedRepulsion(float normalizedRepulsion)
        {
            // Summed in int, then capped at ushort.MaxValue so repeated additions saturate instead
            // of wrapping.
            int r = cumulatedRepulsionValue + HeatMapHelpers.ComputeHeatmapValueFromRatio(normalizedRepulsion);
            cumulatedRepulsionValue = (ushort)math.min(r,ushort.MaxValue);
        }

        /// <summary>
        /// Add global application repulsion value to the controlled behaviour map.
        /// Value is added as is.
        /// </summary>
        /// <param name="repulsion"></param>
        public void AddGlobalRepulsion(float repulsion)
        {
            // Value is a raw value rather than normalized as the previous one.
            int r = cumulatedRepulsionValue + (int)math.round(repulsion);
            // The raw value is rounded before adding, e.g. 2.6 adds 3; the total saturates at
            // ushort.MaxValue.
            cumulatedRepulsionValue = (ushort)math.min(r,ushort.MaxValue);
        }
    }

    [System.Obsolete("Not used/updated anymore.")]
    [InternalBufferCapacity(64)]
    public struct RepulsionMapAdditionalDataElement : IBufferElementData
    {
        public bool isLateralOpponent;

        public RepulsionMapAdditionalDataElement(bool isLateralOpponent)
        {
            this.isLateralOpponent = isLateralOpponent;
        }
    }
}
