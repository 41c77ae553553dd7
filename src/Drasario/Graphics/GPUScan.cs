using System;
using UnityEngine;
using UnityEngine.Rendering;
namespace Drasario.Graphics
{
    public struct GPUScan
    {
        /// <summary>
        /// Default name of the associated Compute Shader.
        /// </summary>
        public const string DefaultShaderName = "GPUScan";
        /// <summary>
        /// The associated compute shader.
        /// </summary>
        public ComputeShader shader;
        /// <summary>
        /// The count kernel
        /// </summary>
        public ComputeKernel countKernel;

        /// <summary>
        /// The compute kernel used to count representations in the relative list.
        /// </summary>
        public ComputeKernel reducedCountKernel;

        /// <summary>
        /// The compute kernel used to execute the prefix sum on the representation list for the reduceed count.
        /// </summary>
        public ComputeKernel reducedScanKernel;

        /// <summary>
        /// The compute kernel used to execute the prefix sum on the representation list.
        /// </summary>
        public ComputeKernel scanKernel;

        /// <summary>
        /// The compute kernel used to scatter the representations.
        /// </summary>
        public ComputeKernel scatterKernel;

        /// <summary>
        /// The scratch buffer used to compute the scan.
        /// </summary>
        public GraphicsBuffer scratchBuffer;

        /// <summary>
        /// The scratch buffer used to compute the reduced scan.
        /// </summary>
        public GraphicsBuffer reducedScratchBuffer;

        /// <summary>
        /// Constructs a <see cref="GPUScan"/>.
        /// </summary>
        /// <param name="shader">Associated Compute Shader.</param>
        /// <returns></returns>
        public static GPUScan Create(ComputeShader shader)
        {
            GPUScan prefixSum;
            prefixSum.shader = shader;
            prefixSum.countKernel = ComputeKernel.TryCreate(shader, GPUScan.KernelNames.Count);
            prefixSum.reducedCountKernel =
                ComputeKernel.TryCreate(shader, GPUScan.KernelNames.ReducedCount);
            prefixSum.reducedScanKernel =
                ComputeKernel.TryCreate(shader, GPUScan.KernelNames.ReducedScan);
            prefixSum.scanKernel = ComputeKernel.TryCreate(shader, GPUScan.KernelNames.Scan);
            prefixSum.scatterKernel = ComputeKernel.TryCreate(shader, GPUScan.KernelNames.Scatter);
            prefixSum.scratchBuffer = null;
            prefixSum.reducedScratchBuffer = null;
            return prefixSum;
        }
        
        /// <summary>
        /// Method used to execute the scan on the GPU.
        /// </summary>
        /// <param name="prefixSum">The scan that needs to be ran.</param>
        /// <param name="computeParams">The input/output buffers required for the scan.</param>
        /// <param name="instanceCount">The total number of instances that will be processed by the kernel.</param>
        /// <param name="dispatchThreadsPerGroupCount">The number of dispatch threads per work group.</param>
        /// <param name="cmdBuffer">The given command buffer.</param>
        public static void Execute(
      ref GPUScan prefixSum,
      in GPUScan.GPUScanComputeParameters computeParams,
      int instanceCount,
      int dispatchThreadsPerGroupCount,
      CommandBuffer cmdBuffer)
        {
            // One thread group per countKernel.X instances, rounded up; with X = 64, 1000
            // instances give 16 groups. Zero instances still give one group.
            int threadGroupCount = Math.Max(1, (instanceCount + prefixSum.countKernel.X - 1) / prefixSum.countKernel.X);
            // The second level divides the group count again by the same width, so 16 groups with
            // X = 64 give 1 reduced group. The reduced scan below runs as a single group, so this
            // level must fit in one group.
            int reducedGroupCount = (threadGroupCount + prefixSum.countKernel.X - 1) / prefixSum.countKernel.X;
            // The scratch buffer holds one 4-byte value per thread group, and it is rebuilt only
            // when the group count changes, so repeated calls with the same size reuse it.
            if (prefixSum.scratchBuffer == null 
                || prefixSum.scratchBuffer.count != threadGroupCount)
            {
                // The old buffer is released before it is replaced so that resizing does not leak
                // GPU memory.
                if (prefixSum.scratchBuffer != null)
                    prefixSum.scratchBuffer.Dispose();
                // A zero instanceCount still gives one thread group, so the buffer is never created
                // with a count of zero.
                prefixSum.scratchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, threadGroupCount, 4);
                prefixSum.scratchBuffer.name = "scratchBuffer";
            }
            // The reduced buffer follows the same rule as the scratch buffer, with one entry per
            // reduced group.
            if (prefixSum.reducedScratchBuffer == null
                || prefixSum.reducedScratchBuffer.count != reducedGroupCount)
            {
                if (prefixSum.reducedScratchBuffer != null)
                    prefixSum.reducedScratchBuffer.Dispose();
                prefixSum.reducedScratchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, reducedGroupCount, 4);
                prefixSum.reducedScratchBuffer.name = "reducedScratchBuffer";
            }
            // These values are set on the shader as a whole, not per kernel, so every dispatch
            // below sees the same counts.
            cmdBuffer.SetComputeIntParam(prefixSum.shader, GPUScan.Uniforms.CountProperty, instanceCount);
            cmdBuffer.SetComputeIntParam(prefixSum.shader, GPUScan.Uniforms.ThreadGroupCountProperty, threadGroupCount);
            cmdBuffer.SetComputeIntParam(prefixSum.shader, GPUScan.Uniforms.ReducedThreadGroupCountProperty, reducedGroupCount);
            cmdBuffer.SetComputeIntParam(prefixSum.shader,
                GPUScan.Uniforms.DispatchThreadsPerGroupCountProperty, dispatchThreadsPerGroupCount);
            // The five dispatches are recorded in order on one command buffer and each reads what
            // the previous one wrote: per-group counts, then reduced counts, then a single-group
            // scan of the reduced values, then a scan back into the group totals, then the
            // scatter. Reordering them breaks the sums.
            prefixSum.countKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.InputsProperty, computeParams.inputBuffer);
            prefixSum.countKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.ScratchBufferProperty, prefixSum.scratchBuffer);
            prefixSum.countKernel.Dispatch(cmdBuffer, threadGroupCount, 1, 1);
            prefixSum.reducedCountKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.ScratchBufferProperty, prefixSum.scratchBuffer);
            prefixSum.reducedCountKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.ReducedScratchBufferProperty, prefixSum.reducedScratchBuffer);
            prefixSum.reducedCountKernel.Dispatch(cmdBuffer, reducedGroupCount, 1, 1);
            prefixSum.reducedScanKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.ReducedScratchBufferProperty, prefixSum.reducedScratchBuffer);
            // A single group scans all reduced totals, which is why reducedGroupCount must fit in
            // one group.
            prefixSum.reducedScanKernel.Dispatch(cmdBuffer, 1, 1, 1);
            prefixSum.scanKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.ReducedScratchBufferProperty, prefixSum.reducedScratchBuffer);
            prefixSum.scanKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.ScratchBufferProperty, prefixSum.scratchBuffer);
            // This is dispatched with reducedGroupCount groups, not threadGroupCount, so it works
            // at the reduced granularity to turn scratchBuffer into group offsets.
            prefixSum.scanKernel.Dispatch(cmdBuffer, reducedGroupCount, 1, 1);
            prefixSum.scatterKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.InputsProperty, computeParams.inputBuffer);
            prefixSum.scatterKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.ScratchBufferProperty, prefixSum.scratchBuffer);
            prefixSum.scatterKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.CountBufferProperty, computeParams.inputCountBuffer);
            prefixSum.scatterKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.IndirectCountArgsProperty, computeParams.outputIndirectArgsBuffer);
            prefixSum.scatterKernel.SetComputeBufferParam(cmdBuffer, GPUScan.Uniforms.ScanResultsProperty, computeParams.outputBuffer);
            // Scatter reads the offsets left in scratchBuffer and writes the results, the count
            // and the indirect arguments into the caller's buffers. It uses the full group count.
            prefixSum.scatterKernel.Dispatch(cmdBuffer, threadGroupCount, 1, 1);
        }
        
        /// <summary>
        /// Frees only the scratch buffers this struct allocated. The kernels and the caller's
        /// buffers are left alone. The fields are reset to null, so Execute can reallocate and a
        /// second Dispose does nothing.
        /// </summary>
        public static void Dispose(ref GPUScan prefixSum)
        {
            if (prefixSum.scratchBuffer != null)
            {
                prefixSum.scratchBuffer.Dispose();
                prefixSum.scratchBuffer = null;
            }
            if (prefixSum.reducedScratchBuffer != null)
            {
                prefixSum.reducedScratchBuffer.Dispose();
                prefixSum.reducedScratchBuffer = null;
            }
        }

        public static class Uniforms
        {
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter count.
            /// </summary>
            public static readonly int CountProperty = Shader.PropertyToID("_Count");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter threadGroupCount.
            /// </summary>
            public static readonly int ThreadGroupCountProperty = Shader.PropertyToID("_ThreadGroupCount");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter reducedThreadGroupCount.
            /// </summary>
            public static readonly int ReducedThreadGroupCountProperty = Shader.PropertyToID("_ReducedThreadGroupCount");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter dispatchThreadsPerGroupCount.
            /// </summary>
            public static readonly int DispatchThreadsPerGroupCountProperty = Shader.PropertyToID("_DispatchThreadsPerGroupCount");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter inputs.
            /// </summary>
            public static readonly int InputsProperty = Shader.PropertyToID("_Inputs");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter scratchBuffer.
            /// </summary>
            public static readonly int ScratchBufferProperty = Shader.PropertyToID("_ScratchBuffer");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter reducedScratchBuffer.
            /// </summary>
            public static readonly int ReducedScratchBufferProperty =
                Shader.PropertyToID("_ReducedScratchBuffer");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter countBuffer.
            /// </summary>
            public static readonly int CountBufferProperty = Shader.PropertyToID("_CountBuffer");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter indirectCountArgs.
            /// </summary>
            public static readonly int IndirectCountArgsProperty = Shader.PropertyToID("_IndirectCountArgs");
            /// <summary>
            /// Uniform property of the PrefixSum Kernel parameter scanResults.
            /// </summary>
            public static readonly int ScanResultsProperty = Shader.PropertyToID("_ScanResults");
        }

        /// <summary>
        /// The structure used to contain the compute buffer parameters used to run the count.
        /// </summary>
        public struct GPUScanComputeParameters
        {
            /// <summary>The input buffer.</summary>
            public GraphicsBuffer inputBuffer;
            /// <summary>The instance count buffer.</summary>
            public GraphicsBuffer inputCountBuffer;
            /// <summary>The output indirect arguments buffer.</summary>
            public GraphicsBuffer outputIndirectArgsBuffer;
            /// <summary>Output buffer of PrefixSum.</summary>
            public GraphicsBuffer outputBuffer;
        }
        /// <summary>
        /// List of kernel names for GPU PrefixSum.
        /// </summary>
        public static class KernelNames
        {
            /// <summary>
            /// Name of the count kernel of GPU PrefixSum.
            /// </summary>
            public const string Count = "Count";
            /// <summary>
            /// Name of the ReducedCounts kernel of GPU PrefixSum.
            /// </summary>
            public const string ReducedCount = "ReducedCount";
            /// <summary>
            /// Name of the ReducedScan kernel of GPU PrefixSum.
            /// </summary>
            public const string ReducedScan = "ReducedScan";
            /// <summary>
            /// Name of the Scan kernel of GPU PrefixSum.
            /// </summary>
            public const string Scan = "Scan";
            /// <summary>
            /// Name of the Scatter kernel of GPU PrefixSum.
            /// </summary>
            public const string Scatter = "Scatter";
        }
    }
}
