/*
 * Defines the CPU-side layouts of the per-cluster data uploaded to the GPU and the helpers that
 * pack them into tight bit fields. An instance combines a packed transform with a 28-bit LOD group
 * index and a 4-bit type in one uint. Culling data carries rendering flags derived from shadow,
 * motion-vector and transparency settings. PackedCluster spreads cluster fields over two uints,
 * with the shader index split across both. ClusterShader wraps a material, stores its pass names
 * as hashes and derives rendering flags from the material's tags, keywords and passes.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// 每一帧都会清除数据，需要重新创建
    /// 表示Cluster在LodGroup里的位置
    /// </summary>
    [Serializable]
    public struct ClusterInstance
    {
        /// <summary>
        /// Stored as a PackedTransform; Unpack rebuilds the matrix and the mirrored-winding flag
        /// from it.
        /// </summary>
        public PackedTransform localToWorld;

        /// <summary>
        /// 绘制的MeshGroup的索引
        /// </summary>
        public uint objectIndex_Type;

        /// <summary>
        /// Passed through unchanged by Pack; Unpack does not return it.
        /// </summary>
        public uint customData;

        /// <summary>
        /// 一个物理的RenderingLayer，如果和camera RenderLayer相交则显示
        /// </summary>
        public uint layerMask;

        public const uint DefautRenderingLayerMask = 1;
        /// <summary>
        /// The top 4 bits hold the type and the low 28 bits hold the index.
        /// </summary>
        public const int ObjectTypeBitCount = 4;
        public const int ObjectTypeBitOffset = 28;
        public const uint ObjectTypeBitMask = (~(~0U >> 4)); // 0xF0000000
        public const uint ObjectIndexBitMask = (~0U >> 4); // 0x0FFFFFFF

        /// <summary>
        /// Three values fit easily in the 4-bit type field.
        /// </summary>
        public enum Type
        {
            Default,
            Spline,
            Procedural
        }

        /// <summary>
        /// Unpacks packed single precision data.
        /// </summary>
        /// <param name="instance">GPU packed and tightly bit-packed instance.</param>
        public static void Unpack(ref ClusterInstance instance, out float4x4 localToWorldMatrix, out bool inverted, out uint lodGroupDescriptionIndex, out Type type, out uint layerMask)
        {
            // inverted comes back from the packed transform and is not derived here.
            localToWorldMatrix = PackedTransform.GetMatrix(in instance.localToWorld, out inverted);

            // e.g. 0x10000005 unpacks to index 5 and type 1 (Spline).
            lodGroupDescriptionIndex = instance.objectIndex_Type & ObjectIndexBitMask;
            type = (Type)((instance.objectIndex_Type & ObjectTypeBitMask) >> ObjectTypeBitOffset);
            layerMask = instance.layerMask;
        }

        /// <summary>
        /// Packs this instance into its GPU data layout.
        /// </summary>
        public static ClusterInstance Pack(UnityEngine.Matrix4x4 transform, bool inverted, uint lodGroupDescriptionIndex, Type type = Type.Default, uint customData = 0, uint layerMask = DefautRenderingLayerMask)
        {
            // Indices of 2^28 or more lose their high bits, e.g. 0x10000003 packs as index 3.
            var objectType_Index = lodGroupDescriptionIndex & ObjectIndexBitMask;
            objectType_Index |= ((uint)type << ObjectTypeBitOffset) & ObjectTypeBitMask;

            var outInstance = new ClusterInstance
            {
                localToWorld = PackedTransform.Create(transform, inverted),
                layerMask = layerMask,
                customData = customData,

                objectIndex_Type = objectType_Index,
            };
            return outInstance;
        }

        /// <summary>
        /// Packs this instance into its GPU data layout.
        /// </summary>
        public static ClusterInstance Pack(float3 position, quaternion rotation, float3 scale, uint lodGroupDescriptionIndex, Type type = Type.Default, uint customData = 0, uint layerMask = DefautRenderingLayerMask)
        {
            // A negative product of the scale axes means a mirrored transform: (-1,1,1) is
            // inverted, but (-1,-1,1) is not.
            bool inverted = (scale.x * scale.y * scale.z) < 0.0f;

            return Pack(Matrix4x4.TRS(position, rotation, scale), inverted, lodGroupDescriptionIndex, type, customData, layerMask);
        }
    }

    [Serializable]
    public struct ClusterCullingData
    {
        /// <summary>
        /// Object-space bounds center and half-extents of the cluster.
        /// </summary>
        public Vector3 osCenter;
        public Vector3 osExtents;
        public ClusterRenderingFlags renderingFlags;
        
        /// <summary>
        /// StaticOpaque and DynamicOpaque depend on the motion-vector mode and are both excluded
        /// for shadows-only and transparent clusters; Shadow depends only on shadowCastingMode.
        /// </summary>
        public static ClusterCullingData Pack(Vector3 osCenter, Vector3 osExtents, ShadowCastingMode shadowCastingMode, MotionVectorGenerationMode motionVectorGenerationMode, bool isTransparent)
        {
            ClusterRenderingFlags renderingFlags = ClusterRenderingFlags.None;
            // Camera motion vectors select the static opaque path.
            renderingFlags |= (shadowCastingMode != ShadowCastingMode.ShadowsOnly) && ((motionVectorGenerationMode == MotionVectorGenerationMode.Camera) && !isTransparent) ? ClusterRenderingFlags.StaticOpaque : ClusterRenderingFlags.None;
            // Object and ForceNoMotion both select the dynamic opaque path.
            renderingFlags |= (shadowCastingMode != ShadowCastingMode.ShadowsOnly) && ((motionVectorGenerationMode == MotionVectorGenerationMode.Object || motionVectorGenerationMode == MotionVectorGenerationMode.ForceNoMotion) && !isTransparent) ? ClusterRenderingFlags.DynamicOpaque : ClusterRenderingFlags.None;
            renderingFlags |= (shadowCastingMode != ShadowCastingMode.Off) ? ClusterRenderingFlags.Shadow : ClusterRenderingFlags.None;
            renderingFlags |= (isTransparent) ? ClusterRenderingFlags.Transparent : ClusterRenderingFlags.None;
            // ForceNoMotion also sets the bit with value 8 (1 << 3) by casting a raw integer into
            // the flags.
            renderingFlags |= (ClusterRenderingFlags)((motionVectorGenerationMode == MotionVectorGenerationMode.ForceNoMotion ? 1 : 0) << 3);

            return new ClusterCullingData()
            {
                renderingFlags = renderingFlags,
                osCenter = osCenter,
                osExtents = osExtents,
            };
        }
    }

    [Serializable]
    public struct PackedCluster
    {
        /// <summary>
        /// The 8-bit shader index is split: its low nibble is stored in x bits 28..31 and its high
        /// nibble in y bits 0..3.
        /// </summary>
        public uint x; // 8x Visibility Buffer Data Index, 20x Material Data, 4x Shader Index
        public uint y; // 4x Shader Data Index, 7x Triangle Count, 21x Mesh Data Index 

        /// <summary>
        /// The triangle count is stored minus one in 7 bits, so 1..128 fits, which matches this
        /// per-cluster maximum.
        /// </summary>
        public const int TriangleCountPerCluster = 128;
        public const int IndexCountPerCluster = TriangleCountPerCluster * 3;

        /// <summary>
        /// Decode mirrors Encode field for field: visibility 8 bits, material 20 bits, triangle
        /// count 7 bits (plus one) and mesh 21 bits.
        /// </summary>
        public static UnpackedCluster Decode(in PackedCluster cluster)
        {
            uint shaderIndex = 0;
            // The shader index is rebuilt nibble by nibble, e.g. x bits 28..31 = 0xA and y bits
            // 0..3 = 0x2 give 0x2A.
            PackingHelper.BitFieldEncodeU32(PackingHelper.BitFieldDecodeU32(cluster.x, 28, 4), 0, 4, ref shaderIndex);
            PackingHelper.BitFieldEncodeU32(PackingHelper.BitFieldDecodeU32(cluster.y, 0, 4), 4, 4, ref shaderIndex);

            return new UnpackedCluster
            {
                visibilityIndex = PackingHelper.BitFieldDecodeU32(cluster.x, 0, 8),
                materialIndex = PackingHelper.BitFieldDecodeU32(cluster.x, 8, 20),
                shaderIndex = shaderIndex,
                triangleCount = PackingHelper.BitFieldDecodeU32(cluster.y, 4, 7) + 1,
                meshIndex = PackingHelper.BitFieldDecodeU32(cluster.y, 11, 21)
            };
        }

        /// <summary>
        /// Preconditions: triangleCount must be 1..128, visibilityIndex below 256, materialIndex
        /// below 2^20, meshIndex below 2^21 and shaderIndex below 256.
        /// </summary>
        public static PackedCluster Encode(in UnpackedCluster unpackedCluster)
        {
            PackedCluster packedCluster = new PackedCluster();

            PackingHelper.BitFieldEncodeU32(unpackedCluster.visibilityIndex, 0, 8, ref packedCluster.x);
            PackingHelper.BitFieldEncodeU32(unpackedCluster.materialIndex, 8, 20, ref packedCluster.x);
            PackingHelper.BitFieldEncodeU32(PackingHelper.BitFieldDecodeU32(unpackedCluster.shaderIndex, 0, 4), 28, 4, ref packedCluster.x);
            PackingHelper.BitFieldEncodeU32(PackingHelper.BitFieldDecodeU32(unpackedCluster.shaderIndex, 4, 4), 0, 4, ref packedCluster.y);
            PackingHelper.BitFieldEncodeU32(unpackedCluster.triangleCount - 1, 4, 7, ref packedCluster.y);
            PackingHelper.BitFieldEncodeU32(unpackedCluster.meshIndex, 11, 21, ref packedCluster.y);

            return packedCluster;
        }
    }

    /// <summary>
    /// A contiguous run of clusters, [firstClusterIndex, firstClusterIndex + clusterCount), in the
    /// clusters buffer.
    /// </summary>
    [Serializable]
    public struct ClusterLOD
    {
        public uint firstClusterIndex;
        public uint clusterCount;

        public static ClusterLOD Pack(uint firstClusterIndex, uint clusterCount)
        {
            ClusterLOD clusterLOD;
            clusterLOD.firstClusterIndex = firstClusterIndex;
            clusterLOD.clusterCount = clusterCount;
            return clusterLOD;
        }
    }

    /// <summary>
    /// A pass is identified only by the hash of its name, so FindPass compares hash values, not
    /// strings.
    /// </summary>
    public struct ClusterShaderTagId
    {
        public int pass;

        public static ClusterShaderTagId Create(string passName)
        {
            ClusterShaderTagId tag;
            tag.pass = passName.GetHashCode();
            return tag;
        }
    }

    /// <summary>
    /// 同样的材质可能可以共用shader
    /// ShaderIndex就是GPU上的Shader索引
    /// </summary>
    public struct ClusterShader
    {
        /// <summary>
        /// Keywords and tags that ClusterShader.Create reads to classify a material.
        /// </summary>
        public const string AlphaTestKeyword = "_ALPHATEST_ON";
        public const string AlphaBlendKeyword = "_ALPHABLEND_ON";
        public const string AlphaTranslucentKeyword = "_ALPHATRANSLUCENT_ON";
        public const string RenderTypeProperty = "RenderType";
        public const string AlphaTestTag = "TransparentCutout";

        public Material material;
        public ClusterShaderTagId[] passes;
        public ClusterRenderingFlags renderingFlags;

        // special shader info
        public bool alphaCutout;
        /// <summary>
        /// Set when the shader name contains "Impostor", ignoring case.
        /// </summary>
        public bool isImpostor;

        /// <summary>
        /// Builds the pass hash table in pass order, so the index that FindPass returns is a valid
        /// material pass index.
        /// </summary>
        public static ClusterShader Create(Material material)
        {
            ClusterShader instanceShader = new ClusterShader
            {
                material = material,
                passes = new ClusterShaderTagId[material.passCount],
            };

            for (int i = 0; i < material.passCount; i++)
            {
                string passName = material.GetPassName(i);

                // An empty pass name is only logged; it is still hashed and stored.
                if (passName == null || passName == string.Empty)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>("ClusterShader", $"{i} of {material} does not have a name set.");
                }

                ClusterShaderTagId passId = ClusterShaderTagId.Create(passName);
                instanceShader.passes[i] = passId;
            }

            instanceShader.renderingFlags = ClusterRenderingFlags.None;
            // The RenderType tag is looked up without fallback shaders here, while the cutout
            // check below searches fallbacks.
            if (material.GetTag(ClusterShader.RenderTypeProperty, false) == "Transparent"
                || material.IsKeywordEnabled(ClusterShader.AlphaBlendKeyword)
                || material.IsKeywordEnabled(ClusterShader.AlphaTranslucentKeyword))
            {
                instanceShader.renderingFlags |= ClusterRenderingFlags.Transparent;
            }
            else
            {
                // Any non-transparent material is both static and dynamic opaque; Shadow is added
                // only when a ShadowCaster pass exists, so transparent materials never get it.
                instanceShader.renderingFlags |= (ClusterRenderingFlags.StaticOpaque | ClusterRenderingFlags.DynamicOpaque); 

                if (material.FindPass("ShadowCaster") >= 0)
                    instanceShader.renderingFlags |= ClusterRenderingFlags.Shadow;
            }

            instanceShader.alphaCutout = (material.GetTag(ClusterShader.RenderTypeProperty, true) == ClusterShader.AlphaTestTag)
                || material.IsKeywordEnabled(ClusterShader.AlphaTestKeyword);
            instanceShader.isImpostor = material.shader.name.Contains("Impostor", System.StringComparison.OrdinalIgnoreCase);

            return instanceShader;
        }

        /// <summary>
        /// DestroyImmediate destroys the material at once rather than at the end of the frame.
        /// </summary>
        public static void Dispose(ref ClusterShader shader)
        {
            if (shader.material != null)
            {
                GameObject.DestroyImmediate(shader.material);
                shader.material = null;
            }
            shader.passes = null;
            shader.renderingFlags = ClusterRenderingFlags.None;
            shader.alphaCutout = false;
        }

        /// <summary>
        /// Returns int.MinValue when no pass matches, so callers must test for a negative result;
        /// the first matching pass wins.
        /// </summary>
        public static int FindPass(ClusterShader shader, ClusterShaderTagId hashCode)
        {
            int passIndex = int.MinValue;
            for (int i = 0; i < shader.passes.Length; i++)
            {
                if (shader.passes[i].pass == hashCode.pass)
                {
                    passIndex = i;
                    break;
                }
            }

            return passIndex;
        }
    }
}
