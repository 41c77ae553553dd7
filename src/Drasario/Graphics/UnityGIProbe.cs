/*
 * Publishes baked irradiance-probe data to shaders as global state and packs a set of lightmaps
 * into one texture array. Each public Apply overload describes probes as a single grid or a
 * multi-region grid, read from 3D textures or a GPU buffer. All of them funnel into one private
 * Apply, which derives encoder settings, picks a matching keyword preset, binds textures or the
 * buffer, and sets the region-remap, transform, bias and SH-scale globals. The static Enabled flag
 * is set by that Apply and cleared by DisableProbeGI, which also resets the preset uniforms and
 * keywords. Helper methods lay regions out in rows limited by the device's maximum 3D texture
 * size, and a lightmap component builds a texture array with per-slice UV scales while it is
 * enabled.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;
using Drasario.Streaming;
using System.IO;
using Drasario.Serialization;
using System;

using Tag = Drasario.Graphics.GraphicsLogTag;
using ScriptingGrid = Drasario.Graphics.ProbeUniformGrid;
using Unity.Collections;

namespace Drasario.Graphics
{

    /// <summary>
    /// Every shader-facing value here is global (Shader.SetGlobal* and global keywords), so the
    /// last Apply call applies to all shaders until DisableProbeGI resets the type uniforms and
    /// keywords.
    /// </summary>
    public static class IrradianceProbeShaderUtils
    {
        /// <summary>
        /// Property IDs are resolved once by Shader.PropertyToID when the class is first used, so
        /// the Apply paths pass integers instead of hashing names on every call.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int TypeProp = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Type");
            /// <summary>
            /// Both type uniforms read 0 after DisableProbeGI; ApplyPreset writes 1 or 2 into each
            /// (Single/Multi and texture/buffer).
            /// </summary>
            public static readonly int SamplingTypeProp = Shader.PropertyToID("drasario_GlobalIrradianceProbe_SamplingType");

            /// <summary>
            /// Slots 0 to 6 are bound for every texture layout; slots 7 and 8 are bound only when
            /// the data is not packed, matching the 7 or 9 textures counted by GetTextureCount.
            /// </summary>
            public static readonly int Tex0Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex0");
            public static readonly int Tex1Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex1");
            public static readonly int Tex2Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex2");
            public static readonly int Tex3Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex3");
            public static readonly int Tex4Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex4");
            public static readonly int Tex5Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex5");
            public static readonly int Tex6Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex6");
            public static readonly int Tex7Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex7");
            public static readonly int Tex8Prop = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Tex8");

            public static readonly int BufferProp = Shader.PropertyToID("drasario_GlobalIrradianceProbe_Buffer");

            /// <summary>
            /// Receives (1/regionsX, 1/regionsY, regionsX, regionsY) from the private Apply,
            /// derived with GetTextureRegionCountPerAxis.
            /// </summary>
            public static readonly int RegionRemapParam = Shader.PropertyToID("drasario_GlobalIrradianceProbe_RegionRemapParam");
            public static readonly int TextureSize = Shader.PropertyToID("drasario_GlobalIrradianceProbe_TextureSize");

            public static readonly int TransformationMatrixProp = Shader.PropertyToID("drasario_GlobalIrradianceProbe_TransformationMatrix");

            /// <summary>
            /// Written only when the remap data is of type DCScale; otherwise the values from an
            /// earlier Apply stay bound.
            /// </summary>
            public static readonly int SHScaleL1 = Shader.PropertyToID("drasario_GlobalIrradianceProbe_SHScaleL1");
            public static readonly int SHScaleL2 = Shader.PropertyToID("drasario_GlobalIrradianceProbe_SHScaleL2");

            public static readonly int NormalBiasProp = Shader.PropertyToID("drasario_GlobalIrradianceProbe_NormalBias");
        }

        /// <summary>
        /// ApplyPreset leaves at most one of these four keywords on, and all four are turned off
        /// when no preset matches or when DisableProbeGI runs.
        /// </summary>
        public static class Keywords
        {
            public static readonly GlobalKeyword SingleRaw = GlobalKeyword.Create("DRASARIO_IRRADIANCE_PROBES_SINGLE_RAW");
            public static readonly GlobalKeyword SinglePacked = GlobalKeyword.Create("DRASARIO_IRRADIANCE_PROBES_SINGLE_PACKED");
            public static readonly GlobalKeyword MultiRaw = GlobalKeyword.Create("DRASARIO_IRRADIANCE_PROBES_MULTI_RAW");
            public static readonly GlobalKeyword MultiPacked = GlobalKeyword.Create("DRASARIO_IRRADIANCE_PROBES_MULTI_PACKED");

        }

        /// <summary>
        /// Only type and useTexture take part in preset matching, so the compression and half-float
        /// fields here do not affect which keyword is chosen.
        /// </summary>
        public static readonly IrradianceProbeEncoder.Settings Raw = new IrradianceProbeEncoder.Settings
        {
            type = IrradianceProbeEncoder.EncodingType.Raw,
            useTexture = true,
            compressionFlags = IrradianceProbeEncoder.CompressionFlags.None,
            useHalfForUncompressedHDRFormat = false
        };


        /// <summary>
        /// Settings for the PackedHDRP layout, which uses 7 textures rather than 9.
        /// </summary>
        public static readonly IrradianceProbeEncoder.Settings Packed = new IrradianceProbeEncoder.Settings
        {
            type = IrradianceProbeEncoder.EncodingType.PackedHDRP,
            useTexture = true,
            compressionFlags = IrradianceProbeEncoder.CompressionFlags.L0,
            useHalfForUncompressedHDRFormat = true
        };

        /// <summary>
        /// Set by the private Apply even when no preset matched, and cleared only by
        /// DisableProbeGI; IsGIEnabled reports this flag, while SamplingPreset.IsEnabled checks the
        /// keywords instead.
        /// </summary>
        public static bool Enabled = false;

        /// <summary>
        /// Single grids use one region; Multi grids use one region per entry of the scale-offset
        /// buffer plus an indirection texture.
        /// </summary>
        private enum Type
        {
            Single,
            Multi
        }

        private enum SamplingType
        {
            Texture,
            Buffer
        }

        /// <summary>
        /// Pairs a grid type and encoder settings with the global keyword enabled for that
        /// combination.
        /// </summary>
        private struct SamplingPreset
        {
            public Type type;
            public IrradianceProbeEncoder.Settings settings;
            public GlobalKeyword keyword;
            /// <summary>
            /// Walks every preset, enabling the keyword of a preset whose grid type, encoding type
            /// and useTexture match and disabling all others, so keywords left from an earlier call
            /// are cleared in the same pass. On a match it writes TypeProp as the enum value plus
            /// one (Single 1, Multi 2) and SamplingTypeProp as 1 for textures or 2 for a buffer.
            /// With no match it returns false, outPreset stays default and those two uniforms keep
            /// their previous values. Every preset has useTexture set, so buffer sampling and the
            /// PackedActivision2020 encoding match none of them.
            /// </summary>
            public static bool ApplyPreset(in IrradianceProbeEncoder.Settings settings, in Type type, out SamplingPreset outPreset)
            {
                bool result = false;
                outPreset = default;
                for (int i = 0; i < PresetArr.Length; i++)
                {
                    ref var preset = ref PresetArr[i];
                    // The four presets differ in (type, settings.type), so at most one passes this
                    // test.
                    if (preset.type == type && preset.settings.type == settings.type && preset.settings.useTexture == settings.useTexture)
                    {
                        Shader.SetKeyword(preset.keyword, true);
                        Shader.SetGlobalInteger(Uniforms.TypeProp, (int)preset.type + 1);
                        Shader.SetGlobalInteger(Uniforms.SamplingTypeProp, preset.settings.useTexture ? 1 : 2);
                        outPreset = preset;
                        result = true;
                    }
                    else
                    {
                        Shader.SetKeyword(preset.keyword, false);
                    }
                }
                return result;
            }

            /// <summary>
            /// Reports whether any preset keyword is currently on globally, independent of the
            /// Enabled flag.
            /// </summary>
            public static bool IsEnabled()
            {
                for (int i = 0; i < PresetArr.Length; i++)
                {
                    if (Shader.IsKeywordEnabled(PresetArr[i].keyword))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Zeroes both type uniforms and turns off every preset keyword; DisableProbeGI calls
            /// this.
            /// </summary>
            public static void Dispose()
            {
                Shader.SetGlobalInteger(Uniforms.SamplingTypeProp, 0);
                Shader.SetGlobalInteger(Uniforms.TypeProp, 0);

                for (int i = 0; i < PresetArr.Length; i++)
                {
                    Shader.SetKeyword(PresetArr[i].keyword, false);
                }
            }
        }

        private static class Presets
        {
            public static readonly SamplingPreset SingleRaw = new SamplingPreset
            {
                type = Type.Single,
                settings = Raw,
                keyword = Keywords.SingleRaw,
            };


            public static readonly SamplingPreset SinglePacked = new SamplingPreset
            {
                type = Type.Single,
                settings = Packed,
                keyword = Keywords.SinglePacked,
            };


            public static readonly SamplingPreset MultiRaw = new SamplingPreset
            {
                type = Type.Multi,
                settings = Raw,
                keyword = Keywords.MultiRaw,
            };

            public static readonly SamplingPreset MultiPacked = new SamplingPreset
            {
                type = Type.Multi,
                settings = Packed,
                keyword = Keywords.MultiPacked,
            };
        }

        /// <summary>
        /// Matches are unique, so this order does not change which preset ApplyPreset picks.
        /// </summary>
        private static readonly SamplingPreset[] PresetArr = new SamplingPreset[]
            {
                Presets.SingleRaw,
                Presets.SinglePacked,
                Presets.MultiRaw,
                Presets.MultiPacked
            };


        /// <summary>
        /// Multi grids carry the scale-offset buffer and indirection texture forwarded to
        /// AdaptiveProbeShaderUtils.ApplyMulti; for Single both stay null.
        /// </summary>
        private struct TypeProperties
        {
            public Type type;
            public GraphicsBuffer scaleOffsetBuffer;
            public Texture3D indirection;
        }


        /// <summary>
        /// Either textures or buffer holds the SH data, never both; the unused one is left null.
        /// </summary>
        private struct SamplingProperties
        {
            public SamplingType type;
            public Texture3D[] textures;
            public GraphicsBuffer buffer;
            public bool useHalfFloat;
            public bool isPacked;
            public Vector3Int textureSize;
            public uint regionCount;

            /// <summary>
            /// Derives the layout from the textures: half float when textures[0] is RHalf, and
            /// packed when fewer than 9 textures are given, so 7 textures give isPacked true.
            /// </summary>
            public static SamplingProperties Create(Texture3D[] textures, uint regionCount, Vector3Int resolution)
            {
                return new SamplingProperties
                {
                    type = SamplingType.Texture,
                    textures = textures,
                    buffer = null,
                    textureSize = resolution,
                    useHalfFloat = (textures[0].format == TextureFormat.RHalf),
                    isPacked = (textures.Length < 9),
                    regionCount = regionCount,
                };
            }

            /// <summary>
            /// Only textures[0] sets textureSize, from its width, height and depth.
            /// </summary>
            public static SamplingProperties Create(Texture3D[] textures, uint regionCount)
            {
                return Create(textures, regionCount, new Vector3Int(textures[0].width, textures[0].height, textures[0].depth));
            }

            /// <summary>
            /// Buffer sampling has no texture formats to inspect, so the caller states half-float
            /// use, packing and resolution.
            /// </summary>
            public static SamplingProperties Create(GraphicsBuffer buffer, uint regionCount, bool useHalfFloat, bool isPacked, Vector3Int resolution)
            {
                return new SamplingProperties
                {
                    type = SamplingType.Buffer,
                    buffer = buffer,
                    textures = null,
                    textureSize = resolution,
                    useHalfFloat = useHalfFloat,
                    isPacked = isPacked,
                    regionCount = regionCount,
                };
            }
        }




        private static void Apply(IrradianceProbeRemap.SHRemapData remapData, Matrix4x4 transformationMatrix, TypeProperties typeProperties, SamplingProperties samplingProperties, float normalBias)
        {
            // Compression can only be detected from texture formats: BC6H in slot 0 adds L0 and
            // BC7 in slot 1 adds L1L2, while buffer sampling always keeps None.
            IrradianceProbeEncoder.CompressionFlags compressionFlags = IrradianceProbeEncoder.CompressionFlags.None;
            compressionFlags |= (samplingProperties.type == SamplingType.Texture && samplingProperties.textures[0].format == TextureFormat.BC6H) ? IrradianceProbeEncoder.CompressionFlags.L0 : 0;
            compressionFlags |= (samplingProperties.type == SamplingType.Texture && samplingProperties.textures[1].format == TextureFormat.BC7) ? IrradianceProbeEncoder.CompressionFlags.L1L2 : 0;

            // Packed data picks PackedHDRP when dcScale.useHDRP exceeds 0.5 and
            // PackedActivision2020 otherwise; unpacked data is Raw.
            var settings = new IrradianceProbeEncoder.Settings
            {
                type = samplingProperties.isPacked ? (((remapData.dcScale).useHDRP > 0.5f) ? IrradianceProbeEncoder.EncodingType.PackedHDRP : IrradianceProbeEncoder.EncodingType.PackedActivision2020) : IrradianceProbeEncoder.EncodingType.Raw,
                useTexture = samplingProperties.type == SamplingType.Texture,
                compressionFlags = compressionFlags,
                useHalfForUncompressedHDRFormat = samplingProperties.useHalfFloat,
            };

            // A failed match only logs a warning; binding continues and Enabled is still set at
            // the end.
            if (!SamplingPreset.ApplyPreset(in settings, in typeProperties.type, out var preset))
            {
                IDrasarioLogger.LogWarning<Tag>("IrradianceProbe", "You will need to setup all Irradiance Probes defines manually in shaders (cf CommonAdaptiveProbes.hlsl).");
            }

            if (samplingProperties.type == SamplingType.Texture)
            {
                Shader.SetGlobalTexture(Uniforms.Tex0Prop, samplingProperties.textures[0]);
                Shader.SetGlobalTexture(Uniforms.Tex1Prop, samplingProperties.textures[1]);
                Shader.SetGlobalTexture(Uniforms.Tex2Prop, samplingProperties.textures[2]);
                Shader.SetGlobalTexture(Uniforms.Tex3Prop, samplingProperties.textures[3]);
                Shader.SetGlobalTexture(Uniforms.Tex4Prop, samplingProperties.textures[4]);
                Shader.SetGlobalTexture(Uniforms.Tex5Prop, samplingProperties.textures[5]);
                Shader.SetGlobalTexture(Uniforms.Tex6Prop, samplingProperties.textures[6]);
                // Packed layouts supply only 7 textures, so indexing 7 and 8 would go past the
                // array.
                if (!samplingProperties.isPacked)
                {
                    Shader.SetGlobalTexture(Uniforms.Tex7Prop, samplingProperties.textures[7]);
                    Shader.SetGlobalTexture(Uniforms.Tex8Prop, samplingProperties.textures[8]);
                }
            }
            else
            {
                Shader.SetGlobalBuffer(Uniforms.BufferProp, samplingProperties.buffer);
            }

            // The Vector3 is widened to a Vector4 with w = 0 when passed to SetGlobalVector.
            Shader.SetGlobalVector(Uniforms.TextureSize, new Vector3(samplingProperties.textureSize.x, samplingProperties.textureSize.y, samplingProperties.textureSize.z));
            // With maxTexture3DSize 2048, a region width of 32 and 100 regions, this yields 64
            // regions per row and 2 rows, so regionRemap becomes (0.015625, 0.5, 64, 2).
            var regionRemapCount = IrradianceProbeShaderUtils.GetTextureRegionCountPerAxis(samplingProperties.textureSize, samplingProperties.regionCount);

            var regionRemap = new float4
            {
                x = math.rcp(regionRemapCount.x),
                y = math.rcp(regionRemapCount.y),
                z = regionRemapCount.x,
                w = regionRemapCount.y
            };

            Shader.SetGlobalVector(Uniforms.RegionRemapParam, regionRemap);
            Shader.SetGlobalFloat(Uniforms.NormalBiasProp, normalBias);
            Shader.SetGlobalMatrix(Uniforms.TransformationMatrixProp, transformationMatrix);

            // Multi grids also need their per-region scale-offset buffer and indirection texture,
            // which are passed on to AdaptiveProbeShaderUtils.ApplyMulti.
            if (typeProperties.type == Type.Multi)
            {
                AdaptiveProbeShaderUtils.ApplyMulti(typeProperties.scaleOffsetBuffer, typeProperties.indirection);
            }

            if (remapData.type == IrradianceProbeRemap.RemapType.DCScale)
            {
                Shader.SetGlobalFloat(Uniforms.SHScaleL1, remapData.dcScale.l1Scale);
                Shader.SetGlobalFloat(Uniforms.SHScaleL2, remapData.dcScale.l2Scale);
            }

            Enabled = true;
        }




        /// <summary>
        /// Single grid read from 3D textures: one region, with size and packing inferred from the
        /// textures themselves.
        /// </summary>
        public static void Apply(IrradianceProbeRemap.SHRemapData remapData, Matrix4x4 transformationMatrix, Texture3D[] textures, float normalBias)
        {
            var typeProperties = new TypeProperties
            {
                type = Type.Single,
                scaleOffsetBuffer = null,
                indirection = null
            };

            var samplingProperties = SamplingProperties.Create(textures, 1);
            Apply(remapData, transformationMatrix, typeProperties, samplingProperties, normalBias);
        }
        /// <summary>
        /// Single grid read from a GPU buffer: one region, with resolution and layout given by the
        /// caller.
        /// </summary>
        public static void Apply(IrradianceProbeRemap.SHRemapData remapData, Matrix4x4 transformationMatrix, Vector3Int resolution, GraphicsBuffer buffer, bool usePackedSH, bool useHalfFloat, float normalBias)
        {
            var typeProperties = new TypeProperties
            {
                type = Type.Single,
                scaleOffsetBuffer = null,
                indirection = null
            };

            var samplingProperties = SamplingProperties.Create(buffer, 1, useHalfFloat, usePackedSH, resolution);
            Apply(remapData, transformationMatrix, typeProperties, samplingProperties, normalBias);
        }

        /// <summary>
        /// Multi-region grid read from textures: the region count is the element count of
        /// scaleOffsetBuffer, and the resolution passed in sets textureSize instead of the texture
        /// dimensions.
        /// </summary>
        public static void Apply(IrradianceProbeRemap.SHRemapData remapData, Matrix4x4 transformationMatrix, GraphicsBuffer scaleOffsetBuffer, Texture3D indirection, Texture3D[] textures, Vector3Int resolution, float normalBias)
        {
            var typeProperties = new TypeProperties
            {
                type = Type.Multi,
                scaleOffsetBuffer = scaleOffsetBuffer,
                indirection = indirection
            };

            var samplingProperties = SamplingProperties.Create(textures, (uint)scaleOffsetBuffer.count, resolution);
            Apply(remapData, transformationMatrix, typeProperties, samplingProperties, normalBias);
        }
        /// <summary>
        /// Multi-region grid read from a buffer; as with textures, the region count comes from
        /// scaleOffsetBuffer.count.
        /// </summary>
        public static void Apply(IrradianceProbeRemap.SHRemapData remapData, Matrix4x4 transformationMatrix, GraphicsBuffer scaleOffsetBuffer, Texture3D indirection, Vector3Int resolution, GraphicsBuffer buffer, bool usePackedSH, bool useHalfFloat, float normalBias)
        {
            var typeProperties = new TypeProperties
            {
                type = Type.Multi,
                scaleOffsetBuffer = scaleOffsetBuffer,
                indirection = indirection
            };

            var samplingProperties = SamplingProperties.Create(buffer, (uint)scaleOffsetBuffer.count, useHalfFloat, usePackedSH, resolution);
            Apply(remapData, transformationMatrix, typeProperties, samplingProperties, normalBias);
        }

        /// <summary>
        /// Copies raw bytes into a structured GPU buffer, creating or replacing the destination
        /// when it is null or its count or stride differ, which is why it is passed by ref; the
        /// caller owns the resulting buffer. The bytes go through a temporary CopySource buffer
        /// locked for write, then a command buffer copies them into the destination and is executed
        /// immediately.
        /// </summary>
        public static unsafe void UploadByteToBuffer(ref GraphicsBuffer buffer, byte[] data, uint stride)
        {
            // Integer division: 1024 bytes at stride 16 gives 64 elements, and any remainder is
            // dropped from the count.
            uint bufferCount = (uint)data.Length / stride;

            if (buffer == null)
            {
                buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopyDestination, (int)bufferCount, (int)stride);
                buffer.name = "IrradianceProbeBuffer";
            }

            // Disposing before recreating releases the old GPU memory; afterwards the caller's
            // reference points to the new buffer.
            if (buffer.count != bufferCount || buffer.stride != stride)
            {
                buffer.Dispose();
                buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopyDestination, (int)bufferCount, (int)stride);
                buffer.name = "IrradianceProbeBuffer";
            }

            // The staging buffer is viewed as 4-byte elements, so 1024 bytes become 256 elements.
            var uploadBuffer = new GraphicsBuffer(GraphicsBuffer.Target.CopySource, GraphicsBuffer.UsageFlags.LockBufferForWrite, data.Length / 4, 4);
            uploadBuffer.name = "IrradianceProbeUploadBuffer";

            // LockBufferForWrite returns a NativeArray over the buffer's writable memory; its raw
            // pointer is the copy destination.
            var dst = Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr(uploadBuffer.LockBufferForWrite<byte>(0, data.Length));

            // Pinning the managed array keeps the garbage collector from moving it during MemCpy.
            fixed (void* src = data)
            {
                unsafe
                {
                    Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCpy(dst, src, (uint)data.Length);
                }
            }

            // Unlocking with the full byte count publishes the written range before the copy is
            // recorded.
            uploadBuffer.UnlockBufferAfterWrite<byte>(data.Length);

            var cmd = new CommandBuffer();
            cmd.CopyBuffer(uploadBuffer, buffer);
            UnityEngine.Graphics.ExecuteCommandBuffer(cmd);
            // The staging buffer is released once the copy command has been submitted.
            uploadBuffer.Dispose();
        }

        /// <summary>
        /// Packed layouts use 7 textures and raw layouts use 9; SamplingProperties.Create treats
        /// fewer than 9 as packed.
        /// </summary>
        public static uint GetTextureCount(bool isPacked)
        {
            return isPacked ? 7u : 9;
        }

        /// <summary>
        /// Width is regions per row times region width, and height is rows times region height; 64
        /// per row, 2 rows and 32x32 regions give 2048 x 64.
        /// </summary>
        public static Vector2Int FindOptimalTextureResolution(Vector3Int regionResolution, uint regionCount)
        {
            var regionCountPerAxis = GetTextureRegionCountPerAxis(regionResolution, regionCount);
            return new Vector2Int
            {
                x = regionCountPerAxis.x * regionResolution.x,
                y = regionCountPerAxis.y * regionResolution.y,
            };
        }
        /// <summary>
        /// Places regions row by row: with 64 regions per row (maxTexture3DSize 2048, width 32),
        /// region 70 sits at column 6, row 1, so for 32x32 regions the offset is (192, 32).
        /// </summary>
        public static Vector2Int GetTextureOffset(Vector3Int regionResolution, uint regionIndex, uint regionCount)
        {
            var maxTex3DSizeInRegion = SystemInfo.maxTexture3DSize / regionResolution.x;
            int xPos = (int)regionIndex % maxTex3DSizeInRegion;
            int yPos = (int)regionIndex / maxTex3DSizeInRegion;
            return new Vector2Int
            {
                x = regionResolution.x * xPos,
                y = regionResolution.y * yPos,
            };
        }

        /// <summary>
        /// Row width is how many regions of this x-size fit in maxTexture3DSize; x is capped by
        /// regionCount, and y is regionCount divided by that width, plus one. For 3 regions of
        /// width 32 on 2048, x = 3 and y = 1.
        /// </summary>
        public static Vector2Int GetTextureRegionCountPerAxis(Vector3Int regionResolution, uint regionCount)
        {
            var maxTex3DSizeInRegion = SystemInfo.maxTexture3DSize / regionResolution.x;
            int yPos = (int)regionCount / maxTex3DSizeInRegion + 1;
            int xPos = math.min(maxTex3DSizeInRegion, (int)regionCount);
            return new Vector2Int
            {
                x = xPos,
                y = yPos,
            };
        }

        /// <summary>
        /// Clears the flag and resets the preset uniforms and keywords; textures, buffers and other
        /// globals bound by Apply stay set.
        /// </summary>
        public static void DisableProbeGI()
        {
            Enabled = false;
            SamplingPreset.Dispose();
        }

        public static bool IsGIEnabled()
        {
            return Enabled;
        }
    }

    public static class UnityLightmappingHelper
    {
        public static void RegisterEventBakeCompleted(Action callback)
        {
        }
        public static void UnregisterEventBakeCompleted(Action callback)
        {
        }

        public static bool StartBake(UnityEngine.SceneManagement.Scene scene, bool ignoreDirectEnvironment, bool clear)
        {
            return false;
        }

        public static void ClearBakeResult(ProbeUniformGridDescription desc)
        {
        }

        public static void SetAdditionalBakedProbes(ProbeUniformGridDescription desc)
        {
            Vector3[] positions = new Vector3[desc.probePerChunkCount];
            for (int i = 0; i < desc.chunkCount; i++)
            {
                ScriptingGrid.ComputeProbePositionsForChunkIndex(desc, i, ref positions);
            }
        }

        public static void SetAdditionalBakedProbes(int chunkIndex, Vector3[] positions)
        {
        }

        /// <summary>
        /// Allocates one result sized for the whole grid and fills it chunk by chunk from temporary
        /// per-chunk arrays, then releases the temporary arrays and calls ClearBakeResult.
        /// </summary>
        public static IrradianceProbeBakeData RetrieveBakeResult(ProbeUniformGridDescription desc)
        {
            int probeCount = ScriptingGrid.GetProbeCount(desc.resolution);

            var bakeData = IrradianceProbeBakeData.Create(probeCount);
            int probePerChunkCount = desc.probePerChunkCount;
            NativeArray<float> coeffs = new NativeArray<float>(probePerChunkCount * 64, Allocator.Temp);
            NativeArray<SphericalHarmonicsL2> shs = new NativeArray<SphericalHarmonicsL2>(probePerChunkCount, Allocator.Temp);
            NativeArray<float> probeValidity = new NativeArray<float>(probePerChunkCount, Allocator.Temp);

            int dstIndex = 0;

            for (int i = 0; i < desc.chunkCount; i++)
            {
                int count = probePerChunkCount;
                // The last chunk may be partial: with 100 probes and 32 per chunk, the chunks copy
                // 32, 32, 32 and then 100 - 96 = 4.
                if (probePerChunkCount + dstIndex > probeCount)
                {
                    count = probeCount - dstIndex;
                }
                NativeArray<SphericalHarmonicsL2>.Copy(shs, 0, bakeData.shs, dstIndex, count);
                NativeArray<float>.Copy(probeValidity, 0, bakeData.probeValidity, dstIndex, count);
                dstIndex += probePerChunkCount;
            }

            coeffs.Dispose();
            shs.Dispose();
            probeValidity.Dispose();
            ClearBakeResult(desc);
            return bakeData;
        }

        /// <summary>
        /// Single-chunk variant: the temporary arrays match probeCount exactly, so whole-array
        /// copies fill the result.
        /// </summary>
        public static IrradianceProbeBakeData RetrieveBakeResult(int chunkIndex, int probeCount)
        {
            var bakeData = IrradianceProbeBakeData.Create(probeCount);

            NativeArray<float> coeffs = new NativeArray<float>(probeCount * 64, Allocator.Temp);
            NativeArray<SphericalHarmonicsL2> shs = new NativeArray<SphericalHarmonicsL2>(probeCount, Allocator.Temp);
            NativeArray<float> probeValidity = new NativeArray<float>(probeCount, Allocator.Temp);

            NativeArray<SphericalHarmonicsL2>.Copy(shs, bakeData.shs);
            NativeArray<float>.Copy(probeValidity, bakeData.probeValidity);

            coeffs.Dispose();
            shs.Dispose();
            probeValidity.Dispose();

            return bakeData;
        }
    }

    /// <summary>
    /// ExecuteInEditMode makes OnEnable and OnDisable run in the editor too, so the array and the
    /// global bindings also exist outside play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class UnityLightmapsToArray : MonoBehaviour
    {

        [SerializeField] Texture2D[] _lightmaps;
        [SerializeField] Texture2DArray _textureArray;
        /// <summary>
        /// Global names under which the array, the UV-scale buffer and the keyword are published.
        /// </summary>
        [SerializeField] string _arrayName = "drasario_UnityLightmapArray";
        [SerializeField] string _remapBufferame = "drasario_UnityRemapBuffer";
        [SerializeField] string _keyword = "DRASARIO_LIGHTMAP_ARRAY_ON";

        /// <summary>
        /// Created in OnEnable and disposed in OnDisable; it is not serialized.
        /// </summary>
        GraphicsBuffer _remapBuffer;
        private void OnEnable()
        {
            // Nothing is built or bound when there are no lightmaps.
            if (_lightmaps == null || _lightmaps.Length == 0)
            {
                return;
            }
            var format = _lightmaps[0].format;
            int maxWidth = 0;
            int maxHeight = 0;
            bool failed = false;
            for (int i = 0; i < _lightmaps.Length; i++)
            {
                // Every lightmap must share the first one's format so that CopyTexture into a
                // single array works; on a mismatch nothing is created or bound.
                if (_lightmaps[i].format != format)
                {
                    failed = true;
                    break;
                }
                maxWidth = Mathf.Max(maxWidth, _lightmaps[i].width);
                maxHeight = Mathf.Max(maxHeight, _lightmaps[i].height);
            }

            if (failed)
            {
                return;
            }

            // Slices take the largest width and height and have no mips; smaller lightmaps fill
            // the area starting at texel (0,0).
            _textureArray = new Texture2DArray(maxWidth, maxHeight, _lightmaps.Length, format, false);

            NativeArray<Vector2> remaps = new NativeArray<Vector2>(_lightmaps.Length, Allocator.Temp);

            for (int i = 0; i < _lightmaps.Length; i++)
            {
                var l = _lightmaps[i];
                UnityEngine.Graphics.CopyTexture(l, 0, 0, 0, 0, l.width, l.height, _textureArray, i, 0, 0, 0);
                // Per-slice UV scale: a 512x256 lightmap in a 1024x1024 array gets (0.5, 0.25).
                remaps[i] = new Vector2((float)l.width / (float)maxWidth, (float)l.height / (float)maxHeight);
            }

            // A stride of two floats matches the Vector2 entries.
            _remapBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _lightmaps.Length, sizeof(float) * 2);
            _remapBuffer.name = "remapBuffer";

            // SetData copies the contents into the buffer, so the temporary array can be disposed
            // right after.
            _remapBuffer.SetData(remaps);
            remaps.Dispose();

            Shader.SetGlobalTexture(_arrayName, _textureArray);
            Shader.SetGlobalBuffer(_remapBufferame, _remapBuffer);
            Shader.EnableKeyword(_keyword);
        }

        /// <summary>
        /// Releases what OnEnable created and turns the keyword off.
        /// </summary>
        private void OnDisable()
        {
            if (_textureArray != null)
            {
                // DestroyImmediate frees the texture at once, in edit mode as well as in play
                // mode.
                DestroyImmediate(_textureArray);
                _textureArray = null;
            }
            if (_remapBuffer != null)
            {
                _remapBuffer.Dispose();
                _remapBuffer = null;
            }

            Shader.DisableKeyword(_keyword);
        }

    }
}
