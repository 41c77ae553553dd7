/*
 * Computes screen-space contact shadows for the main directional light with a compute shader.
 * DrawShadows projects the light's direction into screen space. It then asks BuildDispatchList to
 * split the screen around the light's pixel into up to eight rectangular groups of waves. It
 * records one kernel dispatch per group into the command buffer, writing into a temporary
 * single-channel texture that it returns. GetOrCreate builds the renderer and gives it a
 * ShadowQuality, which DrawShadows needs to be non-null with contact shadows enabled; Release
 * drops both the kernel and that quality.
 */
using U = Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;

namespace Drasario.Graphics.Shadow
{
    public class ContactShadowRenderer
    {
        /// <summary>
        /// One dispatch. WaveCount's first component holds the wave size and the other two hold the
        /// number of waves along x and y. WaveOffset_Shader is the starting position, counted in
        /// waves while the list is built and in pixels once BuildDispatchList finishes.
        /// </summary>
        struct DispatchData
        {
            public U.int3 WaveCount;
            public U.int2 WaveOffset_Shader;
        }

        /// <summary>
        /// LightCoordinate_Shader holds the light's pixel x and y, its depth, and a sign of +1 or
        /// -1 taken from the projected w. Dispatch is a fixed array of eight, of which only the
        /// first DispatchCount entries are valid.
        /// </summary>
        struct DispatchList
        {
            public U.float4 LightCoordinate_Shader;
            public DispatchData[] Dispatch;
            public int DispatchCount;
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword ContactShadows = GlobalKeyword.Create("DRASARIO_CONTACT_SHADOWS");

            public static readonly string QualityLow = "DRASARIO_CONTACT_SHADOWS_LOW";
            public static readonly string QualityMedium = "DRASARIO_CONTACT_SHADOWS_MEDIUM";
        }

        private static class Uniforms
        {
            public static readonly int SunContactShadowsTextureProperty = Shader.PropertyToID("_SunContactShadowsTexture");
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int WaveOffsetProperty = Shader.PropertyToID("_WaveOffset");
            public static readonly int LightCoordinateProperty = Shader.PropertyToID("_LightCoordinate");
            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");
        }

        /// <summary>
        /// Static and a struct. BuildDispatchList copies it, so the copy's DispatchCount starts at
        /// zero on each call while the Dispatch array is shared by every instance, and a list
        /// returned earlier is overwritten by the next build.
        /// </summary>
        private static DispatchList _dispatchList;
        private static readonly string Identifier = "ContactShadowRenderer";

        private ShadowQuality _shadowQuality = null;

        ComputeShader _computeShader = null;
        ComputeKernel _kernel;

        private LocalKeyword _lowQualityKeyword;
        private LocalKeyword _mediumQualityKeyword;
        private LocalKeyword _highQualityKeyword;

        private static int bend_min(int a, int b)
        {
            return a <= b ? a : b;
        }

        private static int bend_max(int a, int b)
        {
            return a > b ? a : b;
        }

        private static unsafe DispatchList BuildDispatchList(U.float4 inLightProjection, U.int2 inViewportSize, U.int2 inMinRenderBounds, U.int2 inMaxRenderBounds, bool inExpandedZRange = false, int inWaveSize = 64)
        {
            // Allocates eight entries on first use: four quadrants, each of which can add one
            // extra rotated dispatch.
            if (_dispatchList.Dispatch == null)
            {
                _dispatchList = new DispatchList() { Dispatch = new DispatchData[8] };
            }
            
            DispatchList outDispatchList = _dispatchList;


            // Clears leftovers from the previous build in the shared array.
            for (int i = 0; i < 8; i++)
            {
                outDispatchList.Dispatch[i] = new DispatchData();
            }

            float w = inLightProjection[3];
            float v = 2e-6f * (float)inWaveSize; // Minimal value that the w coordinate is allowed to hold for the ray marching calculation

            // Pushes w away from zero while keeping its sign, so the divisions below stay finite.
            // With a wave size of 64 the limit is 1.28e-4, and a w of exactly 0 becomes +1.28e-4.
            if (w >= 0 && w < v)
            {
                w = v;
            }
            else if (w < 0 && w > -v)
            {
                w = -v;
            }

            // Perspective divide, then NDC to pixels. The y line negates because NDC y points up
            // while pixel rows count down. Example: x/w of 0 on a 1920-wide viewport gives pixel
            // 960.
            outDispatchList.LightCoordinate_Shader[0] = (inLightProjection[0] / w * 0.5f + 0.5f) * (float)inViewportSize[0];
            outDispatchList.LightCoordinate_Shader[1] = (inLightProjection[1] / w * -0.5f + 0.5f) * (float)inViewportSize[1];
            // Depth and sign use the unclamped w. Depth falls back to 0 when w is zero, and the
            // sign is -1 when w is zero or below.
            outDispatchList.LightCoordinate_Shader[2] = inLightProjection[3] == 0.0f ? 0 : (inLightProjection[2] / inLightProjection[3]);
            outDispatchList.LightCoordinate_Shader[3] = inLightProjection[3] > 0 ? 1.0f : -1.0f;
            // Remaps depth from the -1..1 range to 0..1.
            if (inExpandedZRange)
            {
                outDispatchList.LightCoordinate_Shader[2] = outDispatchList.LightCoordinate_Shader[2] * 0.5f + 0.5f;
            }

            // Adding 0.5 before the cast rounds positive coordinates to the nearest pixel.
            U.int2 lightCoordInt = new U.int2((int)(outDispatchList.LightCoordinate_Shader[0] + 0.5f), (int)(outDispatchList.LightCoordinate_Shader[1] + 0.5f));
            // Render bounds relative to the light pixel as (minX, minY, maxX, maxY), with y
            // negated so it grows upward. For a 1920x1080 viewport with the light at (960, 540)
            // this is (-960, -540, 960, 540).
            U.int4 bounds = new U.int4(inMinRenderBounds[0] - lightCoordInt[0], -(inMaxRenderBounds[1] - lightCoordInt[1]), inMaxRenderBounds[0] - lightCoordInt[0], -(inMinRenderBounds[1] - lightCoordInt[1]));
            // One pass per quadrant around the light: bit 0 of i picks the positive x side, and
            // bit 1 picks the positive y side.
            for (int i = 0; i < 4; i++)
            {
                bool even = i == 0 || i == 3;
                // Quadrant extent in whole waves, measured as distance from the light and clamped
                // at zero. Near edges round down and far edges round up, and one extra wave is
                // added along y in quadrants 0 and 3 and along x in quadrants 1 and 2. With the
                // example bounds and waves of 64, quadrant 0 gives (0, 0, 15, 10), from 1023/64
                // and 667/64.
                U.int4 projectedAreaBounds = new U.int4(
                    bend_max(0, (i & 1) > 0 ? bounds[0] : -bounds[2]) / inWaveSize,
                    bend_max(0, (i & 2) > 0 ? bounds[1] : -bounds[3]) / inWaveSize,
                    bend_max(0, ((i & 1) > 0 ? bounds[2] : -bounds[0]) + inWaveSize * (even ? 1 : 2) - 1) / inWaveSize,
                    bend_max(0, ((i & 2) > 0 ? bounds[3] : -bounds[1]) + inWaveSize * (even ? 2 : 1) - 1) / inWaveSize
                    );

                // Quadrants whose extent has no area along either axis get no dispatch.
                if (projectedAreaBounds[2] - projectedAreaBounds[0] > 0 && projectedAreaBounds[3] - projectedAreaBounds[1] > 0)
                {
                    // Quadrants 2 and 3 shift the x offset by one wave; quadrants 1 and 3 shift
                    // the y offset.
                    int plusOneX = i == 2 || i == 3 ? 1 : 0;
                    int plusOneY = i == 1 || i == 3 ? 1 : 0;
                    // Pointers into the array let the struct entry be edited in place; the count
                    // is incremented as the slot is claimed.
                    fixed (DispatchData* newDispatch = &outDispatchList.Dispatch[outDispatchList.DispatchCount++])
                    {
                        newDispatch->WaveCount[0] = inWaveSize;
                        newDispatch->WaveCount[1] = projectedAreaBounds[2] - projectedAreaBounds[0];
                        newDispatch->WaveCount[2] = projectedAreaBounds[3] - projectedAreaBounds[1];
                        // Negative-side quadrants start at the negated far edge, and the y sign is
                        // flipped back to the pixel-row direction.
                        newDispatch->WaveOffset_Shader[0] = ((i & 1) > 0 ? projectedAreaBounds[0] : -projectedAreaBounds[2]) + plusOneX;
                        newDispatch->WaveOffset_Shader[1] = ((i & 2) > 0 ? -projectedAreaBounds[3] : projectedAreaBounds[1]) + plusOneY;

                        // Number of waves to move into a second dispatch, taken from two of the
                        // quadrant's edge distances and rounded up to whole waves; zero or less
                        // means no split. In the example, quadrant 0 gives -420 and no split,
                        // while quadrant 1 gives 420, which is 7 waves.
                        int rotateWavesAmount = bounds[0] - bounds[1];
                        if (i == 1) rotateWavesAmount = bounds[2] + bounds[1];
                        if (i == 2) rotateWavesAmount = -bounds[0] - bounds[3];
                        if (i == 3) rotateWavesAmount = -bounds[2] + bounds[3];
                        rotateWavesAmount = (rotateWavesAmount + inWaveSize - 1) / inWaveSize;

                        // Splits a slice of up to rotateWavesAmount rows or columns off the first
                        // dispatch into a copy. It adjusts the offsets so the pieces stay adjacent
                        // and widens the copy by one wave along the other axis. Example, quadrant
                        // 1: the first dispatch at (0, 1) with 16x9 waves becomes 9x9, and the
                        // copy takes 7x10 waves at (9, 1), which is pixel (576, 64) after scaling.
                        if (rotateWavesAmount > 0)
                        {
                            fixed (DispatchData* rotatedDispatch = &outDispatchList.Dispatch[outDispatchList.DispatchCount++])
                            {
                                *rotatedDispatch = *newDispatch;
                                if (i == 0)
                                {
                                    rotatedDispatch->WaveCount[2] = bend_min(newDispatch->WaveCount[2], rotateWavesAmount); // Rotating up-left to up-right
                                    newDispatch->WaveCount[2] -= rotatedDispatch->WaveCount[2];
                                    rotatedDispatch->WaveOffset_Shader[1] = newDispatch->WaveOffset_Shader[1] + newDispatch->WaveCount[2];
                                    rotatedDispatch->WaveOffset_Shader[0]--;
                                    rotatedDispatch->WaveCount[1]++;
                                }
                                if (i == 1)
                                {
                                    rotatedDispatch->WaveCount[1] = bend_min(newDispatch->WaveCount[1], rotateWavesAmount); // Rotating up-right to down-right
                                    newDispatch->WaveCount[1] -= rotatedDispatch->WaveCount[1];
                                    rotatedDispatch->WaveOffset_Shader[0] = newDispatch->WaveOffset_Shader[0] + newDispatch->WaveCount[1];
                                    rotatedDispatch->WaveCount[2]++;
                                }
                                if (i == 2)
                                {
                                    rotatedDispatch->WaveCount[1] = bend_min(newDispatch->WaveCount[1], rotateWavesAmount); // Rotating down-left to up-left
                                    newDispatch->WaveCount[1] -= rotatedDispatch->WaveCount[1];
                                    newDispatch->WaveOffset_Shader[0] += rotatedDispatch->WaveCount[1];
                                    rotatedDispatch->WaveCount[2]++;
                                    rotatedDispatch->WaveOffset_Shader[1]--;
                                }
                                if (i == 3)
                                {
                                    rotatedDispatch->WaveCount[2] = bend_min(newDispatch->WaveCount[2], rotateWavesAmount); // Rotating down-right to down-left
                                    newDispatch->WaveCount[2] -= rotatedDispatch->WaveCount[2];
                                    newDispatch->WaveOffset_Shader[1] += rotatedDispatch->WaveCount[2];
                                    rotatedDispatch->WaveCount[1]++;
                                }

                                // An empty piece is removed by overwriting it with the last entry
                                // and shrinking the count. The copy is checked first: as the last
                                // entry it simply drops itself. If the first piece is then empty,
                                // a surviving copy moves into the first piece's slot.
                                if (rotatedDispatch->WaveCount[1] <= 0 || rotatedDispatch->WaveCount[2] <= 0)
                                {
                                    *rotatedDispatch = outDispatchList.Dispatch[--outDispatchList.DispatchCount];
                                }
                                if (newDispatch->WaveCount[1] <= 0 || newDispatch->WaveCount[2] <= 0)
                                {
                                    *newDispatch = outDispatchList.Dispatch[--outDispatchList.DispatchCount];
                                }
                            }
                        }
                    }
                }
            }

            // Converts offsets from waves to pixels for the shader.
            for (int i = 0; i < outDispatchList.DispatchCount; i++)
            {
                outDispatchList.Dispatch[i].WaveOffset_Shader[0] *= inWaveSize;
                outDispatchList.Dispatch[i].WaveOffset_Shader[1] *= inWaveSize;
            }

            return outDispatchList;
        }

        /// <summary>
        /// A null shader leaves the kernel and the keywords unset.
        /// </summary>
        public ContactShadowRenderer(ComputeShader computeShader)
        {
            _computeShader = computeShader;
            if (_computeShader != null)
            {
                _kernel = ComputeKernel.TryCreate(_computeShader, "ComputeScreenSpaceContactShadows");
                _lowQualityKeyword = new LocalKeyword(_computeShader, Keywords.QualityLow);
                _mediumQualityKeyword = new LocalKeyword(_computeShader, Keywords.QualityMedium);
            }
        }

        /// <summary>
        /// Builds a new renderer when there is none or the current one is not created, and gives
        /// the quality only to a newly built one; later changes go through OnQualityChanged.
        /// Returns whether the result counts as created.
        /// </summary>
        public static bool GetOrCreate(ref ContactShadowRenderer contactShadowRenderer, ComputeShader computeShader, ShadowQuality shadowQuality)
        {
            if (contactShadowRenderer == null || !contactShadowRenderer.IsCreated())
            {
                contactShadowRenderer = new ContactShadowRenderer(computeShader);
                contactShadowRenderer.OnQualityChanged(shadowQuality);
            }
            return contactShadowRenderer.IsCreated();
        }

        /// <summary>
        /// Counts a null shader as created, so GetOrCreate does not rebuild on every call;
        /// DrawShadows still checks the kernel itself.
        /// </summary>
        public bool IsCreated()
        {
            return _computeShader == null || ComputeKernel.IsValid(_kernel);
        }

        /// <summary>
        /// After this, DrawShadows returns early until a renderer is built again and given a
        /// quality.
        /// </summary>
        public void Release()
        {
            ComputeKernel.Dispose(ref _kernel);
            _shadowQuality = null;
        }

        public void OnQualityChanged(ShadowQuality shadowQuality)
        {
            _shadowQuality = shadowQuality;
        }

        /// <summary>
        /// Scratch buffer for the two offset ints, kept static and reused for every dispatch.
        /// </summary>
        static int[] _waveOffset_Shader_Cmd = null;

        /// <summary>
        /// Returns RenderTextureData.Invalid without recording anything in four cases: there is no
        /// main directional light, the kernel is invalid, there is no quality, or contact shadows
        /// are disabled. Otherwise the result names the temporary texture the kernel writes.
        /// </summary>
        public RenderTextureData DrawShadows(in CommandBuffer cmdBuffer
            , ref GraphicsCullingParams cullingParams
            , RenderTextureData depthRenderTexture
            , Camera camera
            , DrasarioSRPCamera srpCamera
            , ShadowQuality.ContactShadowQuality contactShadowQuality
            )
        {
            RenderTextureData sunContactShadowsRenderTexture = RenderTextureData.Invalid;

            if (!cullingParams.shadowedLights.HasMainDirectionalLight 
                || !ComputeKernel.IsValid(_kernel))
            {                
                return sunContactShadowsRenderTexture;
            }

            var directionalLight = GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(cullingParams.shadowedLights.MainDirectionalLightHandle);

            if (_shadowQuality == null || !_shadowQuality.DirectionalShadowSettings.enableContactShadows)
            {
                return sunContactShadowsRenderTexture;
            }

            // Opened only after the early returns, so every BeginSample is matched by the
            // EndSample below.
            cmdBuffer.BeginSample("Compute Sun Contact Shadows");

            var srcWidth = depthRenderTexture.Descriptor.width;
            var srcHeight = depthRenderTexture.Descriptor.height;
            var dynamicResolution = depthRenderTexture.Descriptor.useDynamicScale;
            // Dispatch sizes use the dynamic-resolution size, while the output texture below uses
            // the full source size with dynamic scaling.
            var drsSize = DynamicResolutionScaler.GetDRSSize(srcWidth, srcHeight, dynamicResolution);

            // The negated third column of the light's matrix points toward the light. A w of 0
            // makes it a point at infinity, so the view-projection places it where the light sits
            // on screen.
            U.float4 lightPosition = -directionalLight.localToWorldMatrix.c2;
            lightPosition.w = 0.0f;

            // The render bounds cover the whole viewport, from zero to the dynamic-resolution
            // size.
            DispatchList dispatchList = BuildDispatchList(srpCamera.ViewProjectionMatrix.PostMultiplyVector(lightPosition)
                , new U.int2(drsSize.x, drsSize.y)
                , U.int2.zero
                , new U.int2(drsSize.x, drsSize.y)
                , false
                , GraphicsHelper.GetGraphicsDeviceWaveSize()
                );

            // Single 8-bit channel output that the kernel writes through random access.
            var outputDescriptor = new RenderTextureDescriptor(srcWidth, srcHeight, UnityEngine.Experimental.Rendering.GraphicsFormat.R8_UNorm, 0)
            {
                enableRandomWrite = true,
                useDynamicScale = dynamicResolution,
            };

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.SunContactShadowsTextureProperty, outputDescriptor, true, FilterMode.Trilinear);

            var outputTexture = RenderTextureAllocator.RenderTargetID(Uniforms.SunContactShadowsTextureProperty);

            cmdBuffer.SetComputeVectorParam(_computeShader
                , Uniforms.LightCoordinateProperty
                , dispatchList.LightCoordinate_Shader
                );

            cmdBuffer.SetComputeVectorParam(_computeShader
                , Uniforms.TexelSizeProperty
                , TextureHelper.GetTextureTexelSize(drsSize)
                );

            _kernel.SetComputeTextureParam(cmdBuffer
                , Uniforms.DepthTextureProperty
                , depthRenderTexture.RenderTargetID
                );

            _kernel.SetComputeTextureParam(cmdBuffer
                , Uniforms.OutputTextureProperty
                , outputTexture
                );

            // Low and medium each enable their own keyword; any other quality leaves both off.
            cmdBuffer.SetKeyword(_computeShader, ref _lowQualityKeyword, contactShadowQuality == ShadowQuality.ContactShadowQuality.Low);
            cmdBuffer.SetKeyword(_computeShader, ref _mediumQualityKeyword, contactShadowQuality == ShadowQuality.ContactShadowQuality.Medium);

            if (_waveOffset_Shader_Cmd == null)
            {
                _waveOffset_Shader_Cmd = new int[2];
            }

            // Sets the offset before each dispatch, so each recorded dispatch gets its own region.
            for (int i = 0; i < dispatchList.DispatchCount; i++)
            {
                _waveOffset_Shader_Cmd[0] = dispatchList.Dispatch[i].WaveOffset_Shader.x;
                _waveOffset_Shader_Cmd[1] = dispatchList.Dispatch[i].WaveOffset_Shader.y;
                cmdBuffer.SetComputeIntParams(_computeShader, Uniforms.WaveOffsetProperty, _waveOffset_Shader_Cmd);
                _kernel.Dispatch(cmdBuffer, dispatchList.Dispatch[i].WaveCount);
            }

            sunContactShadowsRenderTexture = new RenderTextureData(Uniforms.SunContactShadowsTextureProperty, outputDescriptor, true);

            cmdBuffer.EndSample("Compute Sun Contact Shadows");

            return sunContactShadowsRenderTexture;
        }
    }
}
