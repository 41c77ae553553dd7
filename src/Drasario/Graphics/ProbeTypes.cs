/*
 * Serializable probe layout data: an octree node's LOD level and bounds; uniform grid settings
 * (maximum probes per chunk, probe spacing in meters, bounds, alignment); a grid description with
 * resolution, chunk and per-chunk probe counts, spacing and a transformation; and a volume's
 * matrix, size and integer density.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    [System.Serializable]
    public struct ProbeOctreeNode
    {
        public int lodLevel;
        public Bounds bounds;
    }

    [System.Serializable]
    public struct ProbeUniformGridDescription
    {
        public Vector3Int resolution;
        public ProbeUniformGridBounds bounds;
        public int chunkCount;
        public int probePerChunkCount;
        public Vector3 probeSpanInMeters;
        public Matrix4x4 transformation;
    }

    [System.Serializable]
    public struct ProbeUniformGridSettings
    {
        public int maxProbePerChunk;
        public Vector3 probeSpanInMeters;
        public ProbeUniformGridBounds bounds;
        public int alignment;
    }

    [System.Serializable]
    public struct ProbeVolumeData
    {
        public Matrix4x4 matrix;
        public Vector3 size;
        public int density;
    }
}
