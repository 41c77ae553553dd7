/*
 * Records GPU work that converts a texture between an equirectangular layout and an equal-area
 * layout, using one kernel for each direction from a single compute shader. Create looks up both
 * kernels and the cube-source keyword. Execute chooses a kernel from Type, sets the output-size
 * vector, binds the source and destination textures, and dispatches over the output size. Nothing
 * runs until the command buffer executes. Create must come before Execute, and Dispose releases
 * the kernels afterwards.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public struct ConvertEquiRectToEquiAreaTexture
    {
        /// <summary>
        /// Property IDs are resolved once, when the class is first used. Each _ST vector holds
        /// (1/width, 1/height, width, height) of the output texture, as Execute builds it.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int EquiRectTextureProperty = Shader.PropertyToID("_EquiRectTexture");
            public static readonly int RWEquiAreaTextureProperty = Shader.PropertyToID("_RWEquiAreaTexture");
            public static readonly int EquiRectTexture_STProperty = Shader.PropertyToID("_EquiRectTexture_ST");
            public static readonly int EquiAreaTextureProperty = Shader.PropertyToID("_EquiAreaTexture");
            public static readonly int RWEquiRectTextureProperty = Shader.PropertyToID("_RWEquiRectTexture");
            public static readonly int EquiAreaTexture_STProperty = Shader.PropertyToID("_EquiAreaTexture_ST");
        }

        public static class KernelNames
        {
            public const string ConvertToArea = "ConvertToArea";
            public const string ConvertToRect = "ConvertToRect";
        }

        public static class Keywords
        {
            public const string SourceTextureIsCube = "SOURCE_TEXTURE_IS_CUBE";
        }

        public enum Type
        {
            ToEquiArea,
            ToEquiRect,
        }

        public const string DefaultComputeShaderName = "ConvertEquiRectToEquiArea";

        public ComputeKernel convertToAreaKernel;
        public ComputeKernel convertToRectKernel;
        /// <summary>
        /// Only the ToEquiArea path sets this keyword. The ToEquiRect path does not touch it.
        /// </summary>
        public LocalKeyword sourceTextureIsCube;

        public static ConvertEquiRectToEquiAreaTexture Create(ComputeShader shader)
        {
            return new ConvertEquiRectToEquiAreaTexture()
            {
                convertToAreaKernel = ComputeKernel.TryCreate(shader, KernelNames.ConvertToArea),
                convertToRectKernel = ComputeKernel.TryCreate(shader, KernelNames.ConvertToRect),
                sourceTextureIsCube = new(shader, Keywords.SourceTextureIsCube),
            };
        }

        /// <summary>
        /// Both kernel fields are set back to default after release. The keyword is a plain value
        /// and is left as it is.
        /// </summary>
        public static void Dispose(ref ConvertEquiRectToEquiAreaTexture converter)
        {
            ComputeKernel.Dispose(ref converter.convertToAreaKernel);
            converter.convertToAreaKernel = default;
            ComputeKernel.Dispose(ref converter.convertToRectKernel);
            converter.convertToRectKernel = default;
        }

        /// <summary>
        /// Any Type other than ToEquiArea takes the second branch. The input's size is never passed
        /// to either kernel; only its texture and, for ToEquiArea, its dimension are used.
        /// </summary>
        public static void Execute(ref ConvertEquiRectToEquiAreaTexture converter, CommandBuffer cmdBuffer, RenderTextureData input, RenderTextureData output, Type type)
        {
            if (type == Type.ToEquiArea)
            {
                ref ComputeKernel convertToArea = ref converter.convertToAreaKernel;
                // The keyword is enabled when the input is a cube map and disabled otherwise, so
                // the kernel variant matches the kind of source texture bound below.
                cmdBuffer.SetKeyword(convertToArea.ComputeShader, ref converter.sourceTextureIsCube, input.Descriptor.dimension == TextureDimension.Cube);
                // For a 512x256 output this gives (1/512, 1/256, 512, 256), so the kernel can turn
                // texel coordinates into normalized UVs without dividing.
                cmdBuffer.SetComputeVectorParam(convertToArea.ComputeShader, Uniforms.EquiAreaTexture_STProperty, new float4(1f / output.Descriptor.width, 1f / output.Descriptor.height, output.Descriptor.width, output.Descriptor.height));
                convertToArea.SetComputeTextureParam(cmdBuffer, Uniforms.EquiRectTextureProperty, input.RenderTargetID);
                convertToArea.SetComputeTextureParam(cmdBuffer, Uniforms.RWEquiAreaTextureProperty, output.RenderTargetID);
                // The dispatch size comes from the output's width and height, not the input's.
                convertToArea.CeilDispatch(cmdBuffer, output.Descriptor.width, output.Descriptor.height, 1);
            }
            else
            {
                ref ComputeKernel convertToRect = ref converter.convertToRectKernel;
                cmdBuffer.SetComputeVectorParam(convertToRect.ComputeShader, Uniforms.EquiRectTexture_STProperty, new float4(1f / output.Descriptor.width, 1f / output.Descriptor.height, output.Descriptor.width, output.Descriptor.height));
                convertToRect.SetComputeTextureParam(cmdBuffer, Uniforms.EquiAreaTextureProperty, input.RenderTargetID);
                convertToRect.SetComputeTextureParam(cmdBuffer, Uniforms.RWEquiRectTextureProperty, output.RenderTargetID);
                convertToRect.CeilDispatch(cmdBuffer, output.Descriptor.width, output.Descriptor.height, 1);
            }
        }
    }
}
