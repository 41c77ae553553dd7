/*
 * Runs a ray tracing pass over a set of probe positions and reads back one displaced position and
 * one visibility cone per probe. Displace returns a default Result when no ray tracing shader is
 * available. Otherwise it uploads the positions into GPU buffers. If the caller passes no
 * acceleration structure, it builds one from the active scene mesh renderers through
 * AddFirstLodToAccelerationStructure. It then binds every parameter on one command buffer,
 * dispatches one ray generation thread per position, executes the buffer at once and copies both
 * output buffers into freshly allocated CPU arrays.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class InvalidProbeDisplacement
    {
        public const string RaytracingShaderName = "InvalidProbeDisplacement";
        /// <summary>
        /// Ray generation entry point named in DispatchRays; it must exist in the shader or the
        /// dispatch has nothing to run.
        /// </summary>
        public const string RaytracingShaderGenerationName = "ComputePositionsAndConeVisibility";

        /// <summary>
        /// Property ids are resolved once at type initialization, so each dispatch binds by integer
        /// rather than by string.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int InputPositionsProperty = Shader.PropertyToID("_InputPositions");
            public static readonly int OutputPositionsProperty = Shader.PropertyToID("_OutputPositions");
            public static readonly int OutputConesProperty = Shader.PropertyToID("_OutputCones");
            public static readonly int AccelerationStructureProperty = Shader.PropertyToID("_AccelerationStructure");
            public static readonly int MaximumDistanceProperty = Shader.PropertyToID("_MaximumDistance");
            public static readonly int ThresholdProperty = Shader.PropertyToID("_Threshold");
            public static readonly int ValidityThresholdProperty = Shader.PropertyToID("_ValidityThreshold");
        }

        [System.Serializable]
        public struct Settings
        {
            /// <summary>
            /// Bound as _MaximumDistance on the shader.
            /// </summary>
            public float maximumDistance;
            /// <summary>
            /// Bound to the shader property _Threshold, not to a property named after the offset.
            /// </summary>
            public float rayOffset;
            /// <summary>
            /// Name of the shader pass used when rays hit geometry, set through
            /// SetRayTracingShaderPass.
            /// </summary>
            public string shaderHitPass;
        }

        public struct Result
        {
            /// <summary>
            /// Parallel arrays: index i of positions and of cones both belong to input position i.
            /// </summary>
            public Vector3[] positions;
            public Cone[] cones;

            public static Result Create(int count)
            {
                return new Result()
                {
                    positions = new Vector3[count],
                    cones = new Cone[count]
                };
            }
        }

        /// <summary>
        /// Used directly as the GPU buffer element, so its stride comes from SizeOf&lt;Cone&gt; (a
        /// float3 plus a float, 16 bytes) and the field order must match the shader-side struct.
        /// </summary>
        public struct Cone
        {
            public float3 normal;
            public float angle;
        }

        /// <summary>
        /// desc is passed by readonly reference; validityThreshold is forwarded unchanged as
        /// _ValidityThreshold. On the early-return path result is the default struct, so both its
        /// arrays are null and callers must check before indexing.
        /// </summary>
        public static void Displace(in Settings desc, RayTracingAccelerationStructure accelerationStructure, float validityThreshold, Vector3[] positions, out Result result)
        {
            var rayTracingShader = default(RayTracingShader);
            if (rayTracingShader == null)
            {
                result = default;
                return;
            }

            // Each buffer holds exactly positions.Length elements; the float3 stride of 12 bytes
            // equals the size of Vector3, which lets SetData copy the managed array without
            // conversion. An empty positions array gives a zero-count buffer.
            var inputBuffer = new ComputeBuffer(positions.Length, UnsafeUtility.SizeOf<float3>(), ComputeBufferType.Structured) { name = "InputPositionBuffer" };
            inputBuffer.SetData(positions);
            var outputBuffer = new ComputeBuffer(positions.Length, UnsafeUtility.SizeOf<float3>(), ComputeBufferType.Structured) { name = "OutputPositionBuffer" };
            var outputCones = new ComputeBuffer(positions.Length, UnsafeUtility.SizeOf<Cone>(), ComputeBufferType.Structured) { name = "OutputConeBuffer" };

            // A caller-supplied structure is used as given; only when none is passed is a
            // manual-mode one built here and populated from the scene.
            if (accelerationStructure == null)
            {
                accelerationStructure = new RayTracingAccelerationStructure(new RayTracingAccelerationStructure.Settings()
                {
                    layerMask = ~0,
                    managementMode = RayTracingAccelerationStructure.ManagementMode.Manual,
                    rayTracingModeMask = RayTracingAccelerationStructure.RayTracingModeMask.Everything,
                    buildFlagsDynamicGeometries = RayTracingAccelerationStructureBuildFlags.PreferFastTrace,
                    buildFlagsStaticGeometries = RayTracingAccelerationStructureBuildFlags.PreferFastTrace
                });

                // Inactive objects are excluded and order is not sorted, so instance order in the
                // structure follows whatever FindObjectsByType returns.
                var renderers = GameObject.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                // Instances must be added before Build, since a manual-mode structure only
                // contains what was added before it is built.
                AddFirstLodToAccelerationStructure(ref accelerationStructure, renderers);
                accelerationStructure.Build();
            }

            // All bindings are recorded before DispatchRays in the same command buffer, so the
            // dispatch sees every buffer, float and the acceleration structure.
            var cb = new CommandBuffer();
            cb.SetRayTracingBufferParam(rayTracingShader, Uniforms.InputPositionsProperty, inputBuffer);
            cb.SetRayTracingBufferParam(rayTracingShader, Uniforms.OutputPositionsProperty, outputBuffer);
            cb.SetRayTracingBufferParam(rayTracingShader, Uniforms.OutputConesProperty, outputCones);
            cb.SetRayTracingFloatParam(rayTracingShader, Uniforms.MaximumDistanceProperty, desc.maximumDistance);
            cb.SetRayTracingFloatParam(rayTracingShader, Uniforms.ThresholdProperty, desc.rayOffset);
            cb.SetRayTracingFloatParam(rayTracingShader, Uniforms.ValidityThresholdProperty, validityThreshold);
            cb.SetRayTracingAccelerationStructure(rayTracingShader, Uniforms.AccelerationStructureProperty, accelerationStructure);
            cb.SetRayTracingShaderPass(rayTracingShader, desc.shaderHitPass);
            // Launch grid is positions.Length by 1 by 1, so each ray generation thread handles one
            // input position.
            cb.DispatchRays(rayTracingShader, RaytracingShaderGenerationName, (uint)positions.Length, 1, 1, null);

            // The command buffer is executed immediately; the GetData calls that follow read back
            // synchronously and so wait for the dispatch results.
            UnityEngine.Graphics.ExecuteCommandBuffer(cb);

            // Fresh arrays are allocated per call, so the returned Result owns CPU copies
            // independent of the GPU buffers disposed below.
            result = Result.Create(positions.Length);
            outputBuffer.GetData(result.positions);
            outputCones.GetData(result.cones);

            inputBuffer.Dispose();
            outputBuffer.Dispose();
            outputCones.Dispose();
        }

        /// <summary>
        /// Adds each shadow-casting renderer to the structure, restricting renderers inside an
        /// LODGroup to those listed in its first LOD so only the most detailed level is traced.
        /// Renderers with no LODGroup in their parents are added as-is.
        /// </summary>
        public static void AddFirstLodToAccelerationStructure(ref RayTracingAccelerationStructure accelerationStructure, MeshRenderer[] renderers)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                // Renderers with shadow casting set to Off are skipped entirely, whether or not
                // they belong to an LOD group.
                if (renderer.shadowCastingMode != ShadowCastingMode.Off)
                {
                    // GetComponentInParent also checks the renderer's own GameObject, so a group
                    // on the same object counts.
                    var parentLod = renderer.GetComponentInParent<LODGroup>();
                    if (parentLod != null)
                    {
                        var lods = parentLod.GetLODs();
                        // A group with no LODs excludes its renderer instead of adding it.
                        if (lods.Length == 0)
                            continue;
                        var firstLod = lods[0];
                        // The renderer is kept only if the exact instance appears in LOD 0's
                        // renderer list; a null list or any other LOD level skips it.
                        if (firstLod.renderers == null || System.Array.FindIndex(firstLod.renderers, x => x == renderer) == -1)
                            continue;
                    }

                    // Mask 0xFF sets all eight instance mask bits, so rays traced with any mask
                    // can hit this instance.
                    accelerationStructure.AddInstance(renderer, null, true, false, 0xFFu, ~0u);
                }
            }
        }
    }
}
