using UnityEngine;

using Unity.Mathematics;

namespace Drasario.Graphics
{
    /// <summary>
    /// Probes are laid out x-fastest, then y, then z; a probe index is x + y*resX + z*resX*resY,
    /// and every method here keeps that order.
    /// </summary>
    public static class ProbeUniformGrid
    {
        /// <summary>
        /// Compute the description of the probe volume from settings
        /// </summary>
        /// <returns></returns>
        public static ProbeUniformGridDescription ComputeDescription(ProbeUniformGridSettings settings)
        {
            var boundsSize = ProbeUniformGridBounds.Size(settings.bounds);

            // Compute the raw count (without any waranty about alignment)
            var resolution = new Vector3Int(
                                Mathf.CeilToInt(boundsSize.x / settings.probeSpanInMeters.x),
                                Mathf.CeilToInt(boundsSize.y / settings.probeSpanInMeters.y),
                                Mathf.CeilToInt(boundsSize.z / settings.probeSpanInMeters.z));

            // Add one because we want both start/end probe, then enforce alignment
            resolution += Vector3Int.one;

            // Rounding each axis up to a multiple of alignment only adds probes, so the grid may
            // grow past the requested bounds; an alignment of 0 leaves the count as is.
            resolution.x = RoundUp(resolution.x, settings.alignment);
            resolution.y = RoundUp(resolution.y, settings.alignment);
            resolution.z = RoundUp(resolution.z, settings.alignment);

            // Recompute resulting span/bounds/extents (re-centered on the original center)
            var newSpans = new Vector3(
                (resolution.x - 1) * settings.probeSpanInMeters.x,
                (resolution.y - 1) * settings.probeSpanInMeters.y,
                (resolution.z - 1) * settings.probeSpanInMeters.z);

            // Only extents change, so the center stays where the settings put it. Example: a span
            // of 1m and a resolution of 12 give 11m, and extents of 5.5m.
            var newBounds = settings.bounds;
            newBounds.extents = newSpans * 0.5f;

            // Compute chunk count
            var probeCount = GetProbeCount(resolution);
            var probePerChunkCount = settings.maxProbePerChunk;

            // Ceiling division, so the last chunk may be partly filled. Example: 1000 probes with
            // 256 per chunk gives 3 full chunks plus 1, so 4. A maxProbePerChunk of 0 throws here.
            var chunkCount = probeCount / probePerChunkCount;
            chunkCount += (probeCount % probePerChunkCount) == 0 ? 0 : 1;

            // Done
            return new ProbeUniformGridDescription
            {
                resolution = resolution,
                probeSpanInMeters = settings.probeSpanInMeters,
                bounds = newBounds,
                probePerChunkCount = probePerChunkCount,
                chunkCount = chunkCount,
                transformation = ProbeUniformGridBounds.ComputeTransformationFromBounds(newBounds),
            };
        }

        /// <summary>
        /// Compute the positions of probes contained in a chunk
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="chunkIndex"></param>
        /// <param name="positions"></param>
        /// <param name="arrayOffset"></param>
        public static void ComputeProbePositionsForChunkIndex(ProbeUniformGridDescription desc, int chunkIndex, ref Vector3[] positions, int arrayOffset = 0)
        {
            // Create a copy of the bounds for faster access
            var gridBounds = desc.bounds;

            // Other data
            var probeCount = GetProbeCount(desc.resolution);
            var gridMin = ProbeUniformGridBounds.Min(gridBounds);
            var centerOffset = ComputeCenterOffset(desc.probeSpanInMeters, gridBounds);

            // Initial probe index
            int currentProbeIndex = chunkIndex * desc.probePerChunkCount;

            // Always writes exactly probePerChunkCount entries, so positions must hold at least
            // arrayOffset + probePerChunkCount elements even for the last chunk.
            for (int i = 0; i < desc.probePerChunkCount; i++)
            {
                if (currentProbeIndex < probeCount)
                {
                    // Compute the probe coordinates
                    var probe = GetProbe(currentProbeIndex++, desc.resolution);

                    // Compute offset from zero
                    var positionOffset = ComputeProbeOffset(desc.probeSpanInMeters, gridBounds, probe);

                    // Compute final position
                    var position = gridMin + centerOffset + positionOffset;

                    // Assign the position
                    positions[arrayOffset + i] = position;
                }
                else
                {
                    // Slots past the last probe in the final chunk are filled with zero rather
                    // than left holding stale positions.
                    positions[arrayOffset + i] = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Compute probe index
        /// </summary>
        /// <param name="probe"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public static int GetProbeIndex(Vector3Int probe, Vector3Int resolution)
        {
            // Validate probe before computing the index
            if (probe.x < 0 || probe.x >= resolution.x)
                return -1;

            // Any axis outside [0, resolution) gives -1, so callers must check for it before using
            // the result as an array index.
            if (probe.y < 0 || probe.y >= resolution.y)
                return -1;

            if (probe.z < 0 || probe.z >= resolution.z)
                return -1;

            return probe.x
                + probe.y * resolution.x
                + probe.z * resolution.x * resolution.y;
        }

        /// <summary>
        /// Unpack probe coordinates from an index
        /// </summary>
        /// <param name="probeIndex"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public static Vector3Int GetProbe(int probeIndex, Vector3Int resolution)
        {
            // This is the inverse of GetProbeIndex. Example: with resolution (4,3,2), index 17
            // gives z=1 with remainder 5, so y=1 and x=1. It does no range check, and a zero x or
            // y resolution divides by zero.
            int z = probeIndex / (resolution.x * resolution.y);

            int i = probeIndex - (z * resolution.x * resolution.y);
            int y = i / resolution.x;
            int x = i - (y * resolution.x);

            return new Vector3Int(x, y, z);
        }

        /// <summary>
        /// Quick to check (no copy)
        /// </summary>
        /// <param name="probeCoordinates"></param>
        /// <returns></returns>
        public static bool IsProbeValid(Vector3Int probe)
        {
            // Only a literal -1 on an axis counts as invalid; other negative or out-of-range
            // values pass.
            return probe.x != -1
                && probe.y != -1
                && probe.z != -1;
        }

        /// <summary>
        /// Compute the center offset of the grid
        /// </summary>
        /// <returns></returns>
        public static Vector3 ComputeCenterOffset(Vector3 probeSpanInMeters, ProbeUniformGridBounds bounds)
        {
            // The offset is always zero, so probe 0 sits exactly on the bounds minimum.
            return Vector3.zero;
        }

        /// <summary>
        /// Return the offset position from the 0 probe
        /// </summary>
        /// <returns></returns>
        public static Vector3 ComputeProbeOffset(Vector3 probeSpanInMeters, ProbeUniformGridBounds bounds, Vector3Int probe)
        {
            // The axes come from the bounds, so positions follow a rotated grid rather than world
            // axes.
            return probe.x * probeSpanInMeters.x * bounds.xAxis
                + probe.y * probeSpanInMeters.y * bounds.yAxis
                + probe.z * probeSpanInMeters.z * bounds.zAxis;
        }

        /// <summary>
        /// Compute position from probe coordinates
        /// </summary>
        /// <param name="probeCoordinates"></param>
        /// <param name="resolution"></param>
        /// <param name="bounds"></param>
        /// <returns></returns>
        public static Vector3 ComputePosition(Vector3 probeSpanInMeters, ProbeUniformGridBounds bounds, Vector3Int probe)
        {
            // Compute the center offset
            var centerOffset = ComputeCenterOffset(probeSpanInMeters, bounds);

            // Retrieve world space coordinates
            var gridMin = ProbeUniformGridBounds.Min(bounds);

            // Compute the probe offset
            var positionOffset = ComputeProbeOffset(probeSpanInMeters, bounds, probe);

            // Done
            return gridMin + centerOffset + positionOffset;
        }

        /// <summary>
        /// Compute volume coordinates from a position. Z is the out of bound axis depth scale.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public static Vector3 GetProbeUVW(Matrix4x4 transformation, Vector3 position)
        {
            float4 positionW = new float4(position.x, position.y, position.z, 1.0f);

            // With w = 1 the translation in the matrix is applied; only xyz is kept.
            return math.mul(transformation, positionW).xyz;
        }

        /// <summary>
        /// Compute the closest point of the position in the grid (for linear filtered sampling)
        /// https://en.wikipedia.org/wiki/Trilinear_interpolation#Repeated_linear_interpolation
        /// </summary>
        /// <returns></returns>
        public static Vector3Int GetClosestProbe(Matrix4x4 transformation, Vector3Int resolution, Vector3 position)
        {
            // Get the coordinates
            var uvw = GetProbeUVW(transformation, position);

            // Compute conversion and clamp the value
            // Round is required because of precision issue on some platforms.
            var x = math.max(math.min((int)(uvw.x * (resolution.x - 1) + 0.5f), resolution.x - 1), 0);
            // Adding 0.5 before the int cast rounds to the nearest probe. Example: u=0.6 with
            // resolution 5 gives 2.4+0.5, which truncates to 2. The clamp keeps positions outside
            // the volume on the edge probes.
            var y = math.max(math.min((int)(uvw.y * (resolution.y - 1) + 0.5f), resolution.y - 1), 0);
            var z = math.max(math.min((int)(uvw.z * (resolution.z - 1) + 0.5f), resolution.z - 1), 0);

            return new Vector3Int(x, y, z);
        }

        /// <summary>
        /// Compute the closest point of the position in the grid (for nearest filtered sampling)
        /// /!\ NEST FILTER MUST USE FINE ALIGNMENT GRID /!\
        /// </summary>
        /// <returns></returns>
        public static Vector3Int GetPreviousProbe(Matrix4x4 transformation, Vector3Int resolution, Vector3 position)
        {
            // Get the coordinates
            var uvw = GetProbeUVW(transformation, position);

            // Compute conversion and clamp the value
            var x = math.max(math.min((int)(uvw.x * (resolution.x - 1)), resolution.x - 1), 0);
            // Truncation picks the lower neighbour along each axis. Because the cast goes toward
            // zero, small negative values also land on 0 before the clamp.
            var y = math.max(math.min((int)(uvw.y * (resolution.y - 1)), resolution.y - 1), 0);
            var z = math.max(math.min((int)(uvw.z * (resolution.z - 1)), resolution.z - 1), 0);

            return new Vector3Int(x, y, z);
        }

        /// <summary>
        /// Compute the closest probe index (linear interpolation)
        /// </summary>
        /// <param name="position"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public static int GetClosestProbeIndex(Matrix4x4 transformation, Vector3Int resolution, Vector3 position)
        {
            // The closest probe is already clamped, so this index is never -1 for a resolution of
            // at least 1 on each axis.
            return GetProbeIndex(GetClosestProbe(transformation, resolution, position), resolution);
        }

        /// <summary>
        /// Compute the volume probe count
        /// </summary>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public static int GetProbeCount(Vector3Int resolution)
        {
            // This can overflow int for very large resolutions.
            return resolution.x * resolution.y * resolution.z;
        }

        /// <summary>
        /// Compute probe span from bounds and resolution
        /// </summary>
        /// <param name="bounds"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public static Vector3 ComputeProbeSpanInMeters(ProbeUniformGridBounds bounds, Vector3Int resolution)
        {
            var boundsSize = ProbeUniformGridBounds.Size(bounds);

            // This is the inverse of the "resolution - 1" spacing used in ComputeDescription. A
            // resolution of 1 on an axis divides by zero.
            return new Vector3(
                boundsSize.x / (resolution.x - 1),
                boundsSize.y / (resolution.y - 1),
                boundsSize.z / (resolution.z - 1));
        }

        /// <summary>
        /// Clamp probe in defines range
        /// </summary>
        /// <param name="probe"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public static Vector3Int Clamp(Vector3Int probe, Vector3Int resolution)
        {
            return new Vector3Int(
                math.clamp(probe.x, 0, resolution.x - 1),
                math.clamp(probe.y, 0, resolution.y - 1),
                math.clamp(probe.z, 0, resolution.z - 1));
        }

        #region Internal
        /// <summary>
        /// Rounds value up to the next multiple of multiple. Example: RoundUp(13, 4) gives 16. Zero
        /// means no alignment.
        /// </summary>
        private static int RoundUp(int value, int multiple)
        {
            if (multiple == 0)
                return value;

            int roundNumber = value % multiple;

            if (roundNumber == 0)
                return value;

            return value + multiple - roundNumber;
        }
        #endregion
    }
}
