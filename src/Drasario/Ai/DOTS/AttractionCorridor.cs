/*
 * Obsolete buffer element for a lateral attraction corridor with a width and a maximum attraction
 * coefficient. Eight elements stay in the chunk.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    using System;

    [Obsolete("Used HeatmapElementRegistered instead."), InternalBufferCapacity(8)]
    public struct AttractionCorridor : IBufferElementData
    {
        public float lateralDeviation;
        public float width;
        public float maxAttractionCoef;
    }
}
