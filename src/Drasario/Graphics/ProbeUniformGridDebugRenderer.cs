/*
 * Draws every probe of a uniform grid as an instanced octahedron for debugging. Draw derives the
 * grid bounds from the description's transform and rebuilds the per-probe positions on the CPU
 * when asked, or when the probe count changed. It uploads them into a shared compute buffer and
 * issues an indirect instanced draw, either immediately or recorded into a command buffer. The
 * mesh, position array, position buffer and argument buffer are static and reused across calls and
 * grids. Dispose releases the two GPU buffers and clears the cached state, so the next Draw
 * recreates and refills them.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class ProbeUniformGridDebugRenderer
    {
        /// <summary>
        /// Property ids are resolved once. The transform buffer is bound to the material on the
        /// immediate path and globally on the command-buffer path.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int TransformBufferProp = Shader.PropertyToID("_TransformBuffer");
            public static readonly int ProbeMeshScaleProp = Shader.PropertyToID("_ProbeMeshScale");
        }

        public struct GridDebugDescription
        {
            // Data
            public Vector3Int resolution;
            public Matrix4x4 transform;

            // Params
            public float meshScale;
            /// <summary>
            /// When false, positions are rebuilt only if the probe count changed, so a grid that
            /// moved but kept its resolution keeps its old positions unless this is set.
            /// </summary>
            public bool uploadProbePositions;
        }

        static Mesh _mesh = null;

        static ComputeBuffer _transformsBuffer = null;

        /// <summary>
        /// CPU copy of the probe positions, one Vector4 per probe with w set to 1, in x-fastest
        /// order.
        /// </summary>
        static Vector4[] _transforms = null;

        static ComputeBuffer _argumentsBuffer = null;
        /// <summary>
        /// Indirect draw arguments: index count, instance count, start index, base vertex and start
        /// instance. _args[1] also acts as the cached instance count that decides whether
        /// GetArgumentBuffer uploads again.
        /// </summary>
        static uint[] _args = new uint[5] { 0, 0, 0, 0, 0 };

        public static void Dispose()
        {
            if (_transformsBuffer != null)
            {
                _transformsBuffer.Dispose();
                _transformsBuffer = null;
            }

            if (_argumentsBuffer != null)
            {
                _argumentsBuffer.Dispose();
                _argumentsBuffer = null;
            }

            // Force the arguments to be uploaded again into the next buffer
            _args[1] = 0;

            // With the array and the buffer both gone, the next Draw reallocates them, and
            // ShouldUpdateTransformBuffer returns true, so the positions are filled again.
            _transforms = null;
        }

        public static void Draw(GridDebugDescription description, Material material, CommandBuffer cmdBuffer = null)
        {
            // Validity checking
            var totalProbeCount = ProbeUniformGrid.GetProbeCount(description.resolution);
            // A grid with any zero axis, e.g. resolution (4,0,2), or a missing material draws
            // nothing and leaves every buffer untouched.
            if (totalProbeCount == 0 || material == null)
                return;

            // Retrieve mesh
            var mesh = GetMesh();

            // Extract bounds from the transformation
            var bounds = ProbeUniformGridBounds.ComputeBoundsFromTransformation(description.transform);
            // The axis-aligned box is used only as the culling bounds of the immediate draw path.
            var boundsAABB = ProbeUniformGridBounds.ComputeAABB(bounds);

            // Check GPU buffer validity
            var shouldUpdateTransformBuffer = ShouldUpdateTransformBuffer(totalProbeCount);
            // This must run after the ShouldUpdateTransformBuffer check, because it resizes the
            // buffer to the new count and would make that check always false.
            var transformBuffer = GetTransformBuffer(totalProbeCount);

            // Fill data to upload
            if (description.uploadProbePositions || shouldUpdateTransformBuffer)
            {
                // Span is size/(resolution-1) per axis. For example, size 10 with resolution 6
                // gives a span of 2, placing probes at 0, 2, 4, 6, 8 and 10 along that axis.
                var probeSpanInMeters = ProbeUniformGrid.ComputeProbeSpanInMeters(bounds, description.resolution);
                var min = ProbeUniformGridBounds.Min(bounds);
                var transforms = GetTransforms(totalProbeCount);

                var centerOffset = ProbeUniformGrid.ComputeCenterOffset(probeSpanInMeters, bounds);

                // probeIndex advances x first, then y, then z, the same order that
                // ProbeUniformGrid.GetProbeIndex uses.
                int probeIndex = 0;
                for (int z = 0; z < description.resolution.z; z++)
                {
                    for (int y = 0; y < description.resolution.y; y++)
                    {
                        for (int x = 0; x < description.resolution.x; x++)
                        {
                            var offset = ProbeUniformGrid.ComputeProbeOffset(probeSpanInMeters, bounds, new Vector3Int(x, y, z));

                            // Compute final position
                            var position = min + offset + centerOffset;

                            transforms[probeIndex++] = new Vector4(position.x, position.y, position.z, 1);
                        }
                    }
                }

                // Upload buffer
                UploadTransform(cmdBuffer);
            }


            // The arguments are uploaded again only when the probe count differs from the count
            // cached in _args[1].
            var argumentBuffer = GetArgumentBuffer(cmdBuffer, mesh, totalProbeCount);

            // Update properties
            material.SetFloat(Uniforms.ProbeMeshScaleProp, description.meshScale);

            // Draw
            if (cmdBuffer == null)
            {
                // The immediate path binds the buffer on this material only, and the draw is
                // culled against boundsAABB.
                material.SetBuffer(Uniforms.TransformBufferProp, transformBuffer);
                UnityEngine.Graphics.DrawMeshInstancedIndirect(mesh, 0, material, boundsAABB, argumentBuffer);
            }
            else
            {
                cmdBuffer.SetGlobalBuffer(Uniforms.TransformBufferProp, transformBuffer);
                // This path binds the buffer globally, so any shader reading _TransformBuffer sees
                // it. It draws submesh 0 with pass 0 and has no culling bounds.
                cmdBuffer.DrawMeshInstancedIndirect(mesh, 0, material, 0, argumentBuffer);
            }
        }

        /// <summary>
        /// Draws the twelve edges of a possibly rotated box. Corners start at the minimum corner
        /// and step along the bounds' own axes: p0 to p3 form one face and p4 to p7 are those
        /// corners moved by the z size. Gizmos calls only take effect during gizmo drawing, such as
        /// OnDrawGizmos.
        /// </summary>
        public static void DrawWireBoundsGizmos(ProbeUniformGridBounds bounds)
        {
            var min = ProbeUniformGridBounds.Min(bounds);
            var size = ProbeUniformGridBounds.Size(bounds);

            var p0 = min;
            var p1 = min + size.x * bounds.xAxis;
            var p2 = min + size.x * bounds.xAxis + size.y * bounds.yAxis;
            var p3 = min + size.y * bounds.yAxis;

            var p4 = p0 + size.z * bounds.zAxis;
            var p5 = p1 + size.z * bounds.zAxis;
            var p6 = p2 + size.z * bounds.zAxis;
            var p7 = p3 + size.z * bounds.zAxis;

            Gizmos.DrawLine(p0, p1);
            Gizmos.DrawLine(p1, p2);
            Gizmos.DrawLine(p2, p3);
            Gizmos.DrawLine(p3, p0);

            Gizmos.DrawLine(p4, p5);
            Gizmos.DrawLine(p5, p6);
            Gizmos.DrawLine(p6, p7);
            Gizmos.DrawLine(p7, p4);

            Gizmos.DrawLine(p0, p4);
            Gizmos.DrawLine(p1, p5);
            Gizmos.DrawLine(p2, p6);
            Gizmos.DrawLine(p3, p7);
        }

        #region Internal
        private static bool ShouldUpdateTransformBuffer(int probeCount)
        {
            // No buffer, or wrong buffer size
            if (_transformsBuffer == null || _transformsBuffer.count != probeCount)
            {
                return true;
            }

            return false;
        }

        private static Mesh GetMesh()
        {
            // Retrieve mesh if required
            if (_mesh == null)
            {
                // The mesh is created once and kept; Dispose does not release it.
                _mesh = GraphicsHelper.CreateOctahedronMesh(8, false);
            }

            return _mesh;
        }

        private static ComputeBuffer GetArgumentBuffer(CommandBuffer cmdBufffer, Mesh mesh, int count)
        {
            // Retrieve buffer if required
            if (_argumentsBuffer == null)
            {
                // A single 20-byte element holds the five uint draw arguments.
                _argumentsBuffer = new ComputeBuffer(1, 20, ComputeBufferType.IndirectArguments);
                _argumentsBuffer.name = "_argumentsBuffer";
            }

            // Check if we require to upload args
            if (_args[1] != count)
            {
                // Numbder of index
                _args[0] = mesh.GetIndexCount(0);
                _args[1] = (uint)count;
                _args[2] = mesh.GetIndexStart(0);
                _args[3] = mesh.GetBaseVertex(0);

                if (cmdBufffer == null)
                    _argumentsBuffer.SetData(_args);
                else
                    cmdBufffer.SetBufferData(_argumentsBuffer, _args);
            }

            return _argumentsBuffer;
        }

        private static ComputeBuffer GetTransformBuffer(int count)
        {
            // Retrieve buffer if required
            if (_transformsBuffer == null)
            {
                // The 16-byte stride holds one Vector4 per probe.
                _transformsBuffer = new ComputeBuffer(count, 16);
                _transformsBuffer.name = "_transformsBuffer";
            }

            // Check for counter consistancy
            if (_transformsBuffer.count != count)
            {
                // A size change releases the old buffer and allocates a new one, so a reference
                // kept from an earlier call is no longer valid.
                _transformsBuffer.Dispose();
                _transformsBuffer = new ComputeBuffer(count, 16);
                _transformsBuffer.name = "_transformsBuffer";
            }

            return _transformsBuffer;
        }

        private static void UploadTransform(CommandBuffer cmdBuffer)
        {
            // Draw always obtains both the buffer and the array before calling this, so on that
            // path the upload is not skipped.
            if (_transformsBuffer != null && _transforms != null)
            {
                // Upload data
                if (cmdBuffer == null)
                    _transformsBuffer.SetData(_transforms);
                else
                    cmdBuffer.SetBufferData(_transformsBuffer, _transforms);
            }
        }

        private static Vector4[] GetTransforms(int count)
        {
            // Check if re-allocation is required
            if (_transforms == null || _transforms.Length != count)
            {
                _transforms = new Vector4[count];
            }

            return _transforms;
        }
        #endregion
    }
}
