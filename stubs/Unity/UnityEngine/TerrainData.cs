// Stand-in for the Unity engine (UnityEngine.TerrainData): not the engine; holds a square heightmap of normalised
// heights (0..1) and the terrain size, and answers them as the engine does.
using System;

namespace UnityEngine
{
    public class TerrainData : Object
    {
        private int _heightmapResolution = 33;
        private float[,] _heights = new float[33, 33];

        /// <summary>Samples per side; setting it clears the heights to a new square array.</summary>
        public int heightmapResolution
        {
            get => _heightmapResolution;
            set
            {
                _heightmapResolution = Math.Max(1, value);
                _heights = new float[_heightmapResolution, _heightmapResolution];
            }
        }

        /// <summary>World size of the terrain (x width, y height range, z length).</summary>
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

        /// <summary>World distance between two samples in x and z, and the height range in y.</summary>
        public Vector3 heightmapScale
        {
            get
            {
                float cells = Math.Max(1, _heightmapResolution - 1);
                return new Vector3(size.x / cells, size.y, size.z / cells);
            }
        }

        /// <summary>Heights of the region, indexed [row (y), column (x)] as the engine returns them.</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 ||
                xBase + width > _heightmapResolution || yBase + height > _heightmapResolution)
                throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = _heights[yBase + y, xBase + x];
            return result;
        }
    }
}
