/*
 * Builds a flat triangle strip along one road arc and keeps its triangle indices so they can be
 * copied into a shared index buffer again later. Generate samples the arc at evenly spaced times.
 * For each sample it writes two edge vertices, their uvs and one global track time into
 * caller-owned arrays at the running offsets, then fills _indices and appends them. Update and
 * Append copy the stored indices without touching vertices. Serialize and Deserialize store only
 * the index list.
 */
using System;
using Drasario.Serialization;
using System.Linq;
using UnityEngine;
using Drasario.RoadGraph;
using Drasario.Common;
using Unity.Collections;
using Unity.Mathematics;

namespace Drasario.TrackNetwork
{
    public class ArcPreviewMesh
    {
        /// <summary>
        /// Absolute vertex positions in the caller's vertex array, six per quad between consecutive
        /// samples; null after Clear.
        /// </summary>
        private int[] _indices;

        /// <summary>
        /// Generates vertices, uvs, relative indices, static step time counts array
        /// </summary>
        public void Generate(RoadArc arc, int stepsCount, bool includeRoadSide, float fixedRoadWidth,
            ref Vector3[] vertices, ref Vector2[] uvs, ref int vertexOffset, ref int[] indices, ref int indexOffset, ref float[] globalStepTime, ref int stepTimeOffset)
        {
            // calc indices
            _indices = new int[(stepsCount - 1) * 6];
            int indicesOffset = 0;
            {
                // Example: stepsCount 3 gives oneStep 0.5 and samples 0, 0.5 and 1, so six
                // vertices, twelve indices and two quads. The half-step margin in the loop
                // condition lets the last sample near 1 through despite float drift, and the Min
                // below clamps it to exactly 1. The caller's arrays must have room for two
                // vertices and uvs and one step time per sample.
                float oneStep = 1.0f / Mathf.Max(stepsCount - 1.0f, 1);
                int beginOffset = vertexOffset;
                for (float time = 0.0f; time < 1.0f + oneStep * 0.5f; time += oneStep)
                {
                    float _time = Mathf.Min(1.0f, time);

                    // A positive fixed width wins over the road-side flag and places the edges at
                    // minus and plus half that width from the arc.
                    if (fixedRoadWidth > 0.0f)
                    {
                        vertices[vertexOffset]     = arc.GetLateralPosition(_time, -fixedRoadWidth * 0.5f);
                        vertices[vertexOffset + 1] = arc.GetLateralPosition(_time, fixedRoadWidth * 0.5f);
                    }
                    else if (includeRoadSide)
                    {
                        vertices[vertexOffset]     = arc.GetRoadSideLeftPosition(_time);
                        vertices[vertexOffset + 1] = arc.GetRoadSideRightPosition(_time);
                    }
                    else
                    {
                        vertices[vertexOffset]     = arc.GetLeftPosition(_time);
                        vertices[vertexOffset + 1] = arc.GetRightPosition(_time);
                    }

                    // The left edge gets u = 1 and the right edge u = 0; v stays 0 for every
                    // sample.
                    uvs[vertexOffset]     = new Vector2(1, 0);
                    uvs[vertexOffset + 1] = new Vector2(0, 0);

                    vertexOffset += 2;

                    // Global time is the arc index plus local time, over the arc count; for
                    // example arc 2 of 4 at 0.5 gives 0.625.
                    globalStepTime[stepTimeOffset] = (arc.Index + time) / arc.Graph.Arcs.Count;
                    stepTimeOffset++;
                }

                int indicesCount = ((vertexOffset - beginOffset) / 2 - 1) * 6;

                for (int i = 0; i < indicesCount; i += 6)
                {
                    // Each quad joins sample k (left beginOffset, right +1) to sample k+1 (left
                    // +2, right +3) as triangles L0-L1-R1 and R1-R0-L0, which go round the quad in
                    // the same direction.
                    _indices[indicesOffset + i + 0] = beginOffset;
                    _indices[indicesOffset + i + 1] = beginOffset + 2;
                    _indices[indicesOffset + i + 2] = beginOffset + 3;

                    _indices[indicesOffset + i + 3] = beginOffset + 3;
                    _indices[indicesOffset + i + 4] = beginOffset + 1;
                    _indices[indicesOffset + i + 5] = beginOffset;
                    beginOffset += 2;
                }

                indicesOffset += indicesCount;
                Append(ref indices, ref indexOffset);
            }
        }

        public void Update(ref int[] indices, ref int indexOffset)
        {
            Append(ref indices, ref indexOffset);
        }

        /// <summary>
        /// fast version w/ array.Copy
        /// </summary>
        public void Append(ref int[] indices, ref int indexOffset)
        {
            // Copies the whole stored list into the shared buffer at indexOffset and advances the
            // offset; the buffer must have room for it.
            Array.Copy(_indices, 0, indices, indexOffset, _indices.Length);
            indexOffset += _indices.Length;
        }
        
        public void Clear()
        {
            _indices = null;
        }

        public void Serialize(System.IO.BinaryWriter writer)
        {
            // Both the length and each index are written as 16 bits and read back as unsigned, so
            // values above 65535 would be cut off.
            writer.Write((short)_indices.Length);
            for (int i = 0; i < _indices.Length; i++)
                writer.Write((short)_indices[i]);
        }

        public void Deserialize(SafeBinaryReader reader)
        {
            Clear();

            int count = (ushort)reader.ReadInt16();
            _indices = new int[count];
            for (int i = 0; i < _indices.Length; i++)
                _indices[i] = (ushort)reader.ReadInt16();
        }

        public override string ToString()
        {
            string s = "[";

            for (int i = 0; i < _indices.Length; i++)
            {
                s += _indices[i].ToString() + ", ";
            }

            s += "]\n";
            return s;
        }
    }
}
