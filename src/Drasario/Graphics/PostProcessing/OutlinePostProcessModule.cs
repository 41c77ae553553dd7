/*
 * Draws outlines for registered objects as a graphics module with two inputs (a colour target and
 * a command buffer) and one output (the same colour target). When OutlineManager holds objects,
 * each visible renderer is drawn into temporary colour and depth targets in its outline colour. A
 * dilation kernel then runs DilationCount times, and a compose kernel writes the mask into the
 * colour target, which is passed on unchanged as the output. With no objects, Execute bypasses and
 * forwards the colour target. CreateInternal must succeed before Execute can do any work, and
 * IsCreated checks every resource it builds.
 */
using System;
using System.Collections;

using Drasario.Core;

using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

using Vector4 = UnityEngine.Vector4;

namespace Drasario.Graphics.PostProcessing
{
    public class OutlinePostProcessModule : IGraphicsModule
    {
        /// <summary>
        /// The order must match the descriptions added in GetInputTypesInternal, because inputs are
        /// read by these indices.
        /// </summary>
        private enum InputIndex
        {
            ColorRT,
            SwapBuffers
        }

        private enum OutputIndex
        {
            ColorRT
        }

        [Serializable]
        public class OutlineSettings
        {
            /// <summary>
            /// Each renderer is drawn with the color of the settings entry that contains it.
            /// </summary>
            public DrawRendererSettings[] RendererSettings;
            public Color Color;
        }

        [Serializable]
        public struct DrawRendererSettings
        {
            public Renderer Renderer;
            /// <summary>
            /// Entry j applies to material/submesh j of the renderer. Values of zero or more pick a
            /// pass on that shared material; the two negative constants below select special
            /// handling.
            /// </summary>
            public int[] ShaderPasses;
        }

        public static readonly string Identifier = "PostProcess/Outline";

        [SerializeField]
        private Shader _shader;

        [SerializeField]
        private ComputeShader _computeShader;

        /// <summary>
        /// Negative, so it can never collide with a real pass index.
        /// </summary>
        public const int FALLBACK_GENERIC_SHADER_PASS = -1;
        /// <summary>
        /// Any entry with this value draws nothing for that submesh.
        /// </summary>
        public const int SKIP_MATERIAL = -2;

        private Material _material;
        private ComputeKernel _dilationKernel;
        private ComputeKernel _composeKernel;

        private static class ShaderUniforms
        {
            public static int OutlinedObjectRTProperty = Shader.PropertyToID("_OutlinedObjectRT");
            public static int OutlinedObjectDepthRTProperty = Shader.PropertyToID("_OutlinedObjectDepthRT");
            public static int GlobalOutlineColorProperty = Shader.PropertyToID("_OutlineColor");
        }

        private static class ComputeUniforms
        {
            public static int InputRWTProperty = Shader.PropertyToID("_InputRWT");
            public static int InputDepthRTProperty = Shader.PropertyToID("_InputDepthRT");
            public static int TextureSizeProperty = Shader.PropertyToID("_TextureSize");
            public static int MaskRT = Shader.PropertyToID("_MaskRT");
            public static int OutputRWTProperty = Shader.PropertyToID("_OutputRWT");
        }

        private static class KernelNames
        {
            public static string DilationKernel = "Dilation";
            public static string AdditionKernel = "Addition";
        }
        
        /// <summary>
        /// Starts at 1x1 and is resized to the colour target each frame. Random write is enabled
        /// because the dilation kernel binds it as a read-write texture.
        /// </summary>
        private RenderTextureDescriptor _outlinedObjectRTDesc = new RenderTextureDescriptor(1, 1, GraphicsFormat.B8G8R8A8_SRGB, GraphicsFormat.None)
        {
            enableRandomWrite = true,
        };

        /// <summary>
        /// Depth and stencil only, with no colour format; it lets the outlined objects depth-test
        /// against each other.
        /// </summary>
        private RenderTextureDescriptor _outlinedObjectDepthRTDesc = new RenderTextureDescriptor(1, 1, GraphicsFormat.None, GraphicsFormat.D32_SFloat_S8_UInt);

        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// Two inputs and one output, matching the counts written by GetInputTypesInternal and
        /// GetOutputTypesInternal.
        /// </summary>
        public OutlinePostProcessModule() : base(2, 1)
        {
        }

        /// <summary>
        /// Reports true only when both assets, both kernels, the material and the profile marker
        /// all exist.
        /// </summary>
        public override bool IsCreated()
        {
            if (_shader == null || 
                _computeShader == null ||
                !ComputeKernel.IsValid(in _dilationKernel) || 
                !ComputeKernel.IsValid(in _composeKernel) || 
                _material == null ||
                !DrasarioSRPProfileMarker.IsValid(_marker))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false only when an asset is missing. A failed kernel lookup still returns true,
        /// and IsCreated then reports the module as not created.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_shader == null || _computeShader == null)
            {
                return false;
            }

            DrasarioSRPProfileMarker.Create(ref _marker, OutlinePostProcessDebugger.MarkerName);
            _material = new Material(_shader);
            _dilationKernel = ComputeKernel.TryCreate(_computeShader, KernelNames.DilationKernel);
            _composeKernel = ComputeKernel.TryCreate(_computeShader, KernelNames.AdditionKernel);
            return true;
        }

        /// <summary>
        /// Releases everything CreateInternal built.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            GraphicsHelper.DisposeMaterial(ref _material);
            ComputeKernel.Dispose(ref _dilationKernel);
            ComputeKernel.Dispose(ref _composeKernel);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            RenderTextureData colorRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)InputIndex.ColorRT]);

            // Returns false without writing outputs when the colour input is not usable.
            if (!colorRT.IsValid)
            {
                return false;
            }

            CommandBufferData swapBuffers = GetCommandBuffer(in moduleParams, in inputs[(int)InputIndex.SwapBuffers]);
            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in swapBuffers);

            // Without a command buffer nothing can be recorded, so the module fails rather than
            // bypassing.
            if (cmd == null) 
            {
                return false;
            }
            
            // With nothing to outline, the colour target is forwarded before any marker, temporary
            // target or dispatch is recorded.
            if (OutlineManager.InternalOutlinedObjects == null || OutlineManager.InternalOutlinedObjects.Count == 0)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            DrasarioSRPProfileMarker.Begin(ref _marker, cmd);
            
            // The mask must match the colour target's size and dynamic scale so that mask pixels
            // line up with colour pixels during compose.
            _outlinedObjectRTDesc.width = colorRT.Descriptor.width;
            _outlinedObjectRTDesc.height = colorRT.Descriptor.height;
            _outlinedObjectRTDesc.useDynamicScale = colorRT.Descriptor.useDynamicScale;

            _outlinedObjectDepthRTDesc.width = colorRT.Descriptor.width;
            _outlinedObjectDepthRTDesc.height = colorRT.Descriptor.height;
            _outlinedObjectDepthRTDesc.useDynamicScale = colorRT.Descriptor.useDynamicScale;

            // Both dispatches cover this dynamic resolution size rather than the full descriptor
            // size.
            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(colorRT.Descriptor);
            
            RenderTargetIdentifier outlinedObjectRT = new RenderTargetIdentifier(ShaderUniforms.OutlinedObjectRTProperty);
            RenderTargetIdentifier outlinedObjectDepthRT = new RenderTargetIdentifier(ShaderUniforms.OutlinedObjectDepthRTProperty);

            // Both temporaries are tied to this module's Identifier and released explicitly below:
            // the depth target after dilation and the colour target after compose.
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, ShaderUniforms.OutlinedObjectRTProperty, _outlinedObjectRTDesc, false, FilterMode.Bilinear);
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, ShaderUniforms.OutlinedObjectDepthRTProperty, _outlinedObjectDepthRTDesc, false, FilterMode.Bilinear);

            cmd.SetRenderTarget(outlinedObjectRT, outlinedObjectDepthRT);
            // Clears depth and sets colour to transparent, so pixels not covered by an outlined
            // object keep alpha 0.
            cmd.ClearRenderTarget(true, true, Color.clear);



            cmd.BeginSample("Draw outlined");

            // The collection is enumerated as DictionaryEntry, and each value must be an
            // OutlineSettings or the cast throws.
            foreach (DictionaryEntry kvp in OutlineManager.InternalOutlinedObjects)
            {
                OutlineSettings currentOutlineSettings = (OutlineSettings)kvp.Value;

                Color color = currentOutlineSettings.Color;
                // Alpha is forced to 0.5 whatever alpha the configured color has.
                color.a = 0.5f;
                cmd.SetGlobalColor(ShaderUniforms.GlobalOutlineColorProperty, color);

                for (int i = 0; i < currentOutlineSettings.RendererSettings.Length; i++)
                {
                    DrawRendererSettings currentDrawRendererSettings = currentOutlineSettings.RendererSettings[i];

                    // Renderer.isVisible is true when any camera sees the renderer, so off-screen
                    // objects are skipped.
                    if (currentDrawRendererSettings.Renderer.isVisible)
                    {
                        Material[] drawRendererMats = currentDrawRendererSettings.Renderer.sharedMaterials;

                        for (int j = 0; j < currentDrawRendererSettings.ShaderPasses.Length; j++)
                        {
                            int shaderPass = currentDrawRendererSettings.ShaderPasses[j];

                            if (shaderPass == SKIP_MATERIAL)
                            {
                                continue;
                            }

                            if (shaderPass == FALLBACK_GENERIC_SHADER_PASS)
                            {
                                // Draws submesh j with the module's own material, without a pass
                                // argument.
                                cmd.DrawRenderer(currentDrawRendererSettings.Renderer, _material, j);
                            }
                            else
                            {
                                // Indexes sharedMaterials by j, so this path needs ShaderPasses to
                                // be no longer than the renderer's material array.
                                cmd.DrawRenderer(currentDrawRendererSettings.Renderer, drawRendererMats[j], j, shaderPass);
                            }
                        }
                    }
                }
            }

            cmd.EndSample("Draw outlined");

            cmd.BeginSample("Dilation");

            // Each pass rebinds the same textures and dispatches again, so DilationCount 0 leaves
            // the mask undilated. The texel size comes from the full descriptor size, not drsSize.
            for (int i = 0; i < OutlineManager.DilationCount; i++)
            {
                _dilationKernel.SetComputeTextureParam(cmd, ComputeUniforms.InputRWTProperty, outlinedObjectRT);
                _dilationKernel.SetComputeTextureParam(cmd, ComputeUniforms.InputDepthRTProperty, outlinedObjectDepthRT);
                cmd.SetComputeVectorParam(_dilationKernel.ComputeShader, ComputeUniforms.TextureSizeProperty, TextureHelper.GetTextureTexelSize(colorRT.Descriptor.width, colorRT.Descriptor.height));
                _dilationKernel.CeilDispatch(cmd, drsSize);
            }

            cmd.EndSample("Dilation");

            // Compose does not read depth, so the depth target is released once dilation is done.
            RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, ShaderUniforms.OutlinedObjectDepthRTProperty);

            cmd.BeginSample("Compose");
            _composeKernel.SetComputeTextureParam(cmd, ComputeUniforms.MaskRT, outlinedObjectRT);
            // The compose kernel writes into the input colour target itself, so no separate output
            // target is needed.
            _composeKernel.SetComputeTextureParam(cmd, ComputeUniforms.OutputRWTProperty, colorRT.RenderTargetID);
            _composeKernel.CeilDispatch(cmd, drsSize);

            RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, ShaderUniforms.OutlinedObjectRTProperty);

            cmd.EndSample("Compose");

            DrasarioSRPProfileMarker.End(ref _marker, cmd);

            // The output is the same colour data that came in, now with outlines composed in.
            outputs[(int)OutputIndex.ColorRT] = GraphicsData.Preserve(ref inputs[(int)InputIndex.ColorRT]);

            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The order must match InputIndex: colour target first, command buffer second.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        /// <summary>
        /// Forwards the colour input unchanged as the only output.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[(int)OutputIndex.ColorRT] = GraphicsData.Preserve(ref inputs[(int)InputIndex.ColorRT]);
            return true;
        }
    }
}
