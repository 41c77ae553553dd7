/*
 * Plain container of GraphicsBuffer handles and counts: shared material and wave buffers plus two
 * parallel outputs, rect and infinite, each with a zone count, tile data, an indirect arguments
 * buffer and a zone buffer.
 */
using Drasario.Graphics;
using UnityEngine;

namespace Drasario.GCU3.Graphics.Water
{
    public class WaterCullingResult
    {
        public struct Data
        {
            public GraphicsBuffer waterMaterialBuffer;
            public GraphicsBuffer waveBuffer;

            public WaterCullingOutput rect;
            public WaterCullingOutput infinite;
        }

        public struct WaterCullingOutput
        {
            public uint waterZoneCount;
            public GraphicsBuffer tileDataBuffer;
            public AsyncIndirectBuffer indirectArgsBuffer;
            public GraphicsBuffer waterZoneBuffer;
        }

        public Data data;

    }

}
