/*
 * Keeps a GPU buffer of resolution * resolution alias-table bins and fills it either from CPU
 * weights or from a texture. UpdateTable builds the table on the CPU and records its upload into
 * tableBuffer at once. The texture path goes through TextureRequest in three steps. Register
 * dispatches a kernel that writes one weight per texel into weightBuffer and requests an async
 * readback. The readback callback builds the alias table on the CPU. A later Refresh records its
 * upload into tableBuffer. Register and Refresh each act in only one state of the request, so
 * callers keep calling both until the cycle completes.
 */
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct GPUAliasTableSampling
    {
        public const string DefaultComputeShaderName = "GPUAliasTable";

        /// <summary>
        /// Side length of the square grid; tableBuffer and the request's weightBuffer both hold
        /// resolution * resolution entries, e.g. 64 gives 4096.
        /// </summary>
        public uint resolution;

        public GraphicsBuffer tableBuffer;
        /// <summary>
        /// Null when the sampler comes from the shader-less Create, in which case UpdateTable is
        /// the way to fill the table.
        /// </summary>
        public TextureRequest textureRequest;

        /// <summary>
        /// Builds a sampler without a texture path.
        /// </summary>
        public static GPUAliasTableSampling Create(uint resolution)
        {
            GPUAliasTableSampling sampler = new GPUAliasTableSampling()
            {
                tableBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)(resolution * resolution),
                    Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<AliasTableSampling.Bin>()),
                resolution = resolution,
                textureRequest = null
            };

            sampler.tableBuffer.name = "tableBuffer";

            return sampler;
        }

        /// <summary>
        /// Uses the same resolution for the TextureRequest, so the table built from its readback
        /// has as many bins as tableBuffer holds.
        /// </summary>
        public static GPUAliasTableSampling Create(ComputeShader shader, uint resolution)
        {
            GPUAliasTableSampling sampler = new GPUAliasTableSampling()
            {
                tableBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)(resolution * resolution),
                    Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<AliasTableSampling.Bin>()),
                resolution = resolution,
                textureRequest = TextureRequest.Create(shader, resolution)
            };

            sampler.tableBuffer.name = "tableBuffer";

            return sampler;
        }

        /// <summary>
        /// Nulling the field lets a repeated call skip the buffer, and TextureRequest.Dispose
        /// ignores a null request.
        /// </summary>
        public static void Dispose(ref GPUAliasTableSampling sampler)
        {
            if (sampler.tableBuffer != null)
            {
                sampler.tableBuffer.Dispose();
                sampler.tableBuffer = null;
            }

            TextureRequest.Dispose(ref sampler.textureRequest);
        }

        /// <summary>
        /// Builds the alias table from weightCount weights on the CPU and records all its bins as
        /// an upload at offset zero of tableBuffer. The CPU table is disposed right after the
        /// upload is recorded.
        /// </summary>
        public static unsafe void UpdateTable(ref GPUAliasTableSampling sampler, CommandBuffer cmdBuffer, float* weights, uint weightCount)
        {
            AliasTableSampling aliasTable = AliasTableSampling.Create(weights, weightCount);
            cmdBuffer.SetBufferData(sampler.tableBuffer, aliasTable.bins, 0, 0, aliasTable.bins.Length);

            AliasTableSampling.Dispose(ref aliasTable);
        }

        /// <summary>
        /// Starts a texture-to-table conversion; it is ignored while an earlier one is still
        /// processing or waiting for Refresh.
        /// </summary>
        public static void RegisterTextureRequest(ref GPUAliasTableSampling sampler, CommandBuffer cmdBuffer, RenderTargetIdentifier texture)
        {
            TextureRequest.Register(ref sampler.textureRequest, cmdBuffer, texture);
        }

        /// <summary>
        /// Uploads the finished table once the readback has completed; in the other states it does
        /// nothing, so it can be called every frame.
        /// </summary>
        public static void RefreshTextureRequest(ref GPUAliasTableSampling sampler, CommandBuffer cmdBuffer)
        {
            TextureRequest.Refresh(ref sampler.textureRequest, cmdBuffer, sampler.tableBuffer);
        }

        public class TextureRequest
        {
            public static class Uniforms
            {
                public static readonly int InputTextureProperty = Shader.PropertyToID("_InputTexture");

                public static readonly int RWWeightsProperty = Shader.PropertyToID("_RWWeights");

                public static readonly int Weights_STProperty = Shader.PropertyToID("_Weights_ST");
            }

            public static class KernelNames
            {
                public const string ComputeWeightsFromTexture = "ComputeWeightsFromTexture";
            }

            /// <summary>
            /// Available means free for Register, Processing means kernel dispatched and readback
            /// pending, Complete means the CPU table is built and waits for Refresh.
            /// </summary>
            public enum TextureRequestState
            {
                Available,
                Processing,
                Complete
            }

            public TextureRequestState state;

            /// <summary>
            /// Holds the CPU alias table from the readback callback until Refresh uploads and
            /// disposes it.
            /// </summary>
            public AliasTableSampling table;

            public uint resolution;

            public ComputeKernel computeWeightsFromTextureKernel;

            public GraphicsBuffer weightBuffer;

            public static TextureRequest Create(ComputeShader shader, uint resolution)
            {
                TextureRequest request = new TextureRequest()
                {
                    resolution = resolution,
                    table = default,
                    weightBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)(resolution * resolution),
                    Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<float>()),
                    state = TextureRequestState.Available,
                    computeWeightsFromTextureKernel = ComputeKernel.TryCreate(shader, KernelNames.ComputeWeightsFromTexture)
                };

                request.weightBuffer.name = "weightBuffer";

                return request;
            }

            /// <summary>
            /// Releases the GPU buffer, the CPU table and the kernel, then resets state and
            /// resolution; the reference itself is kept.
            /// </summary>
            public static void Dispose(ref TextureRequest request)
            {
                if (request != null)
                {
                    if (request.weightBuffer != null)
                    {
                        request.weightBuffer.Dispose();
                        request.weightBuffer = null;
                    }

                    AliasTableSampling.Dispose(ref request.table);
                    ComputeKernel.Dispose(ref request.computeWeightsFromTextureKernel);
                    request.state = TextureRequestState.Available;
                    request.resolution = 0;
                }
            }

            public static void Register(ref TextureRequest request, CommandBuffer cmdBuffer, RenderTargetIdentifier texture)
            {
                if (request.state == TextureRequestState.Available)
                {
                    ComputeWeightFromTexture(ref request, cmdBuffer, texture, request.weightBuffer);

                    // The callback is a method of this instance, so the finished table lands in
                    // the same object the sampler holds.
                    cmdBuffer.RequestAsyncReadback(request.weightBuffer, request.OnAsyncReadBackCompleted);

                    // Set after recording, so further Register calls are skipped until Refresh
                    // returns the state to Available.
                    request.state = TextureRequestState.Processing;
                }
            }

            public static void Refresh(ref TextureRequest request, CommandBuffer cmdBuffer, GraphicsBuffer tableBuffer)
            {
                if (request.state == TextureRequestState.Complete)
                {
                    // The bin count fits tableBuffer because both sizes come from the same
                    // resolution in Create.
                    cmdBuffer.SetBufferData(tableBuffer, request.table.bins, 0, 0, request.table.bins.Length);

                    AliasTableSampling.Dispose(ref request.table);

                    request.state = TextureRequestState.Available;
                }
            }

            /// <summary>
            /// Records the kernel that turns the texture into one weight per grid cell in
            /// inputWeightBuffer. _Weights_ST packs the cell step and the grid size, e.g.
            /// resolution 256 gives (1/256, 1/256, 256, 256), and the dispatch covers a resolution
            /// by resolution grid.
            /// </summary>
            public static void ComputeWeightFromTexture(ref TextureRequest request, CommandBuffer cmdBuffer,
                RenderTargetIdentifier texture, GraphicsBuffer inputWeightBuffer)
            {
                ref var computeKernel = ref request.computeWeightsFromTextureKernel;

                cmdBuffer.SetComputeVectorParam(computeKernel.ComputeShader, Uniforms.Weights_STProperty, new Unity.Mathematics.float4(
                    1f / request.resolution, 1f / request.resolution, request.resolution, request.resolution));

                computeKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTextureProperty, texture);
                computeKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWWeightsProperty, inputWeightBuffer);

                computeKernel.CeilDispatch(cmdBuffer, (int)request.resolution, (int)request.resolution, 1);
            }

            /// <summary>
            /// Builds the alias table from resolution * resolution floats read directly from the
            /// readback's native memory, then marks the request Complete so the next Refresh
            /// uploads it.
            /// </summary>
            unsafe void OnAsyncReadBackCompleted(AsyncGPUReadbackRequest readbackRequest)
            {
                var data = readbackRequest.GetData<float>();

                this.table = AliasTableSampling.Create((float*)data.GetUnsafePtr(), resolution * resolution);

                this.state = TextureRequestState.Complete;
            }
        }
    }
}
