/*
 * Finds the probes whose validity value is above a threshold, places them in world space on a
 * uniform grid, and moves them with InvalidProbeDisplacement against a ray tracing acceleration
 * structure. RetrieveInvalidProbeData counts first to size its arrays exactly, then fills them in
 * grid order. ProcessInvalidProbes later writes rebaked data for those probes back into a full
 * bake using the stored grid indices.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class IrradianceProbeProcessInvalidProbe
    {
        /// <summary>
        /// positions[i] and indices[i] describe the same invalid probe, and both arrays have the
        /// same length.
        /// </summary>
        public struct InvalidProbeData
        {
            public Vector3[] positions;
            public int[] indices;

            public static InvalidProbeData Create(int count)
            {
                return new InvalidProbeData
                {
                    positions = new Vector3[count],
                    indices = new int[count],
                };
            }
        }

        /// <summary>
        /// Lower values are valid, and a value equal to the threshold also counts as valid.
        /// </summary>
        private static bool IsProbeValid(float probeValidity, float validityThreshold) =>
            probeValidity <= validityThreshold;

        public static InvalidProbeData RetrieveInvalidProbeData(in IrradianceProbeBakeData bakeData,
            RayTracingAccelerationStructure accelerationStructure, in ProbeUniformGridDescription gridDesc,
            in InvalidProbeDisplacement.Settings displacementDesc, float validityThreshold)
        {
            var invalidProbeCount = 0u;
            for (var i = 0; i < bakeData.probeValidity.Length; i++)
            {
                if (IsProbeValid(bakeData.probeValidity[i], validityThreshold))
                {
                    continue;
                }

                invalidProbeCount++;
            }

            // With no invalid probes, the result is a default struct whose arrays are null.
            if (invalidProbeCount == 0)
            {
                return new InvalidProbeData();
            }

            var invalidProbes = InvalidProbeData.Create((int)invalidProbeCount);
            Unity.Mathematics.float3 centerOffset = ProbeUniformGrid.ComputeCenterOffset(gridDesc.probeSpanInMeters, gridDesc.bounds);
            Unity.Mathematics.float3 probeARegionMin = ProbeUniformGridBounds.Min(gridDesc.bounds);
            
            // The counter is reused as a write cursor. The second loop applies the same test, so
            // it fills exactly the slots counted in the first loop.
            invalidProbeCount = 0;
            for (var i = 0; i < bakeData.probeValidity.Length; i++)
            {
                if (IsProbeValid(bakeData.probeValidity[i], validityThreshold))
                {
                    continue;
                }

                var invalidProbe = ProbeUniformGrid.GetProbe(i, gridDesc.resolution);
                Unity.Mathematics.float3 probeOffset = ProbeUniformGrid.ComputeProbeOffset(gridDesc.probeSpanInMeters, gridDesc.bounds, invalidProbe);

                var @this = (int)(invalidProbeCount++);
                // World position is the grid minimum, plus the center offset, plus this probe's
                // offset within the grid.
                invalidProbes.positions[@this] = probeARegionMin + centerOffset + probeOffset;
                invalidProbes.indices[@this] = i;
            }

            InvalidProbeDisplacement.Displace(displacementDesc, accelerationStructure, validityThreshold, invalidProbes.positions, out var result);
            // The displaced positions replace the computed ones in place, and indices keep their
            // original order.
            Array.Copy(result.positions, invalidProbes.positions, invalidProbes.positions.Length);
            
            return invalidProbes;
        }

        /// <summary>
        /// sourceData is compact: entry i belongs to the i-th invalid probe. destData is the full
        /// grid, written at indices[i]. sourceData must have at least positions.Length entries.
        /// </summary>
        public static void ProcessInvalidProbes(in InvalidProbeData invalidProbe,
            in IrradianceProbeBakeData sourceData, ref IrradianceProbeBakeData destData)
        {
            var length = invalidProbe.positions.Length;
            for (var i = 0; i < length; i++)
            {
                var index = invalidProbe.indices[i];
                destData.shs[index] = sourceData.shs[i];
                destData.probeValidity[index] = sourceData.probeValidity[i];
            }
        }
    }
}
