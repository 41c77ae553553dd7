/*
 * Holds the serialized assets and plain data types that set up cluster instancing, plus the code
 * that turns them into lookups and packed data. Source materials are matched to a
 * MaterialConfiguration by shader, four pipeline-state integers and shader keywords.
 * ClusterInstancingShaderConfiguration.Initialize must run first, because it fills the keyword set
 * that CheckMaterial reads; until then keywords are not compared at all.
 * ClusterInstancingTextureStreamingLayout resolves per-shader texture names to stack and texture
 * indices. Scene transforms become ClusterInstancingWorldEntry values that Convert packs into a
 * ClusterInstance buffer, and prefabs become LOD groups with renderers, half-float LOD transition
 * heights and bounding spheres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Burst;
using Drasario.Graphics;
using Drasario.Graphics.StreamingVirtualTextures;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Serialized asset with a single string field and no behaviour of its own.
    /// </summary>
    [CreateAssetMenu(fileName = "ClusterInstancingPrefabConfiguration", menuName = "Drasario/Graphics/ClusterInstancing/SerializerConfiguration/ClusterInstancingPrefabConfiguration", order = 0)]
    public class ClusterInstancingPrefabConfiguration : ScriptableObject
    {
        [SerializeField]
        public string fallback;
    }

    /// <summary>
    /// Identifies one source pipeline state: a shader, its cull, blend and stencil settings, and a
    /// keyword list. Equals and GetHashCode treat keywords as an ordered list, so {A,B} and {B,A}
    /// are different keys, whereas CheckMaterial accepts a material's keywords in any order.
    /// </summary>
    [Serializable]
    public struct ShaderPipelineStateConfiguration
    {
        public Shader shader;
        public ClusterInstancingPipelineDescription desc;
        /// <summary>
        /// Keywords required on a matching material; this must be non-null when Equals, GetHashCode
        /// or CheckMaterial run, since they read its Length directly.
        /// </summary>
        public string[] keywords;

        public override int GetHashCode()
        {
            // Hashes shader, the four pipeline fields and the keyword contents in order, matching
            // what Equals compares.
            int hash = (((((unchecked(1430287 * 7302013) ^ shader.GetHashCode()) * 7302013 ^ desc.cullMode.GetHashCode()) * 7302013 ^ desc.srcBlendMode.GetHashCode()) * 7302013 ^ desc.dstBlendMode.GetHashCode()) * 7302013 ^ desc.stencil.GetHashCode());
            // Each keyword is mixed in with the same multiply-then-xor step used for the fields,
            // so position matters and swapping two keywords generally yields a different hash.
            for (int i = 0; i < keywords.Length; i++)
                hash = unchecked(hash * 7302013 ^ keywords[i].GetHashCode());
            return hash;
        }

        /// <summary>
        /// Compares field by field and returns false at the first difference; keywords must agree
        /// in count and in position under string equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = (ShaderPipelineStateConfiguration)obj;

            if (shader != other.shader)
                return false;

            if (desc.cullMode != other.desc.cullMode)
                return false;

            if (desc.srcBlendMode != other.desc.srcBlendMode)
                return false;

            if (desc.dstBlendMode != other.desc.dstBlendMode)
                return false;

            if (desc.stencil != other.desc.stencil)
                return false;

            if (keywords.Length != other.keywords.Length)
                return false;

            for (int i = 0; i < keywords.Length; i++)
            {
                if (!keywords[i].Equals(other.keywords[i])) 
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a material uses this pipeline state. The shader must be the same object,
        /// and each of the four pipeline properties is compared as an integer only when the
        /// material has that property, so a material without a stencil property passes the stencil
        /// test. Keywords are then compared as sets restricted to supportedKeywords: every
        /// supported keyword on the material must be in config.keywords, and every config keyword
        /// must be on the material. Keywords outside supportedKeywords are ignored.
        /// </summary>
        public static bool CheckMaterial(in ShaderPipelineStateConfiguration config, HashSet<string> supportedKeywords, Material material)
        {
            if (material.shader != config.shader)
                return false;

            if (material.HasProperty(ClusterInstancingPipelineDescription.CullModeProperty) && material.GetInt(ClusterInstancingPipelineDescription.CullModeProperty) != (int)config.desc.cullMode)
                return false;

            if (material.HasProperty(ClusterInstancingPipelineDescription.SrcBlendProperty) && material.GetInt(ClusterInstancingPipelineDescription.SrcBlendProperty) != (int)config.desc.srcBlendMode)
                return false;

            if (material.HasProperty(ClusterInstancingPipelineDescription.DstBlendProperty) && material.GetInt(ClusterInstancingPipelineDescription.DstBlendProperty) != (int)config.desc.dstBlendMode)
                return false;

            if (material.HasProperty(ClusterInstancingPipelineDescription.StencilProperty) && material.GetInt(ClusterInstancingPipelineDescription.StencilProperty) != config.desc.stencil)
                return false;

            // A null or empty supported set ends the check here, so keyword differences never
            // reject a material until ClusterInstancingShaderConfiguration.Initialize has filled
            // the set.
            int supportedKeywordsLength = supportedKeywords == null ? 0 : supportedKeywords.Count;
            if (supportedKeywordsLength == 0)
                return true;

            // Something went wrong here, the configured keywords from the current shader
            // is greater than the number of existing keywords in the whole game :\
            if (config.keywords.Length > supportedKeywordsLength)
                IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingShaderConfiguration", "ClusterInstancingShaderConfiguration should be initialized.");

            var materialKeywords = material.shaderKeywords;
            // A material with fewer keywords than the config cannot hold all of them, so it fails
            // without counting; the log above does not stop the check.
            if (materialKeywords.Length < config.keywords.Length)
                return false;

            // When both keyword lists are empty there is nothing to count, and the material
            // matches through the final return.
            if (materialKeywords.Length != 0 || config.keywords.Length != 0)
            {
                // matchingKeywordsLength counts supported material keywords that are also in
                // config.keywords; materialSupportedKeywordsLength counts all supported material
                // keywords. Example with config {A,B} and supported {A,B,C}: material {A,B,X}
                // gives 2 and 2 and passes, since X is unsupported; material {A,C,X} gives 1 and 2
                // and fails.
                int matchingKeywordsLength = 0;
                int materialSupportedKeywordsLength = 0;

                for (int i = 0; i < materialKeywords.Length; i++)
                {
                    var materialKeyword = materialKeywords[i];
                    if (supportedKeywords.Contains(materialKeyword))
                    {
                        for (int j = 0; j < config.keywords.Length; j++)
                        {
                            // The break counts a material keyword at most once even if
                            // config.keywords lists it twice.
                            if (config.keywords[j] == materialKeyword)
                            {
                                matchingKeywordsLength++;
                                break;
                            }
                        }

                        materialSupportedKeywordsLength++;
                    }
                }

                // A supported keyword on the material that the config does not list makes the two
                // counts differ, so materials with extra supported keywords are rejected.
                if (materialSupportedKeywordsLength != matchingKeywordsLength)
                    return false;

                // With the previous test passed, this requires every config keyword to have been
                // found on the material; for example config {A,B} and material {A,X} give one
                // match against a length of two.
                if (config.keywords.Length != matchingKeywordsLength)
                    return false;

                return true;
            }

            return true;
        }
    }

    /// <summary>
    /// Asset listing MaterialConfiguration entries. Initialize builds the union of their keywords,
    /// and TryGetMaterialConfiguration scans the entries in array order for the first whose source
    /// state accepts a material.
    /// </summary>
    [CreateAssetMenu(fileName = "ClusterInstancingShaderConfiguration", menuName = "Drasario/Graphics/ClusterInstancing/SerializerConfiguration/ClusterInstancingShaderConfiguration", order = 0)]
    public class ClusterInstancingShaderConfiguration : ScriptableObject
    {
        /// <summary>
        /// One mapping from a source pipeline state to the destination visibility and shading
        /// materials, together with its property and custom configuration assets.
        /// </summary>
        [Serializable]
        public struct MaterialConfiguration
        {
            public string name;
            public ShaderPipelineStateConfiguration sourceShader;
            public Material destinationVisibilityMaterial;
            public Material destinationMaterial;
            public uint customIndexCount;
            public ClusterInstancingShaderPropertyConfiguration propertyConfig;
            public ClusterInstancingShaderCustomConfiguration customConfig;
        }

        [SerializeField]
        private MaterialConfiguration[] _configurations;
        /// <summary>
        /// Union of keywords across all source states, filled by Initialize and passed to
        /// CheckMaterial as its supported set; while it is null or empty, CheckMaterial ignores
        /// keywords.
        /// </summary>
        public HashSet<string> _supportedKeywordsHash;

        /// <summary>
        /// Number of configured entries, 0 when the array has not been assigned.
        /// </summary>
        public int Count
        {
            get
            {
                if (_configurations == null)
                    return 0;
                return _configurations.Length;
            }
        }

        /// <summary>
        /// Rebuilds the supported keyword set from scratch. The set is cleared first, so calling
        /// again after editing _configurations drops keywords no longer used. Entries with a null
        /// keyword array add nothing. Example: sources {A,B} and {B,C} give {A,B,C}.
        /// </summary>
        public void Initialize()
        {
            // compute supported keywords
            if (_supportedKeywordsHash == null)
                _supportedKeywordsHash = new HashSet<string>();

            _supportedKeywordsHash.Clear();
            // _configurations must be assigned here; unlike Count, this loop does not treat null
            // as empty.
            for (int i = 0; i < _configurations.Length; i++)
            {
                ref ShaderPipelineStateConfiguration sourceShader = ref _configurations[i].sourceShader;
                int keywordsLength = sourceShader.keywords != null ? sourceShader.keywords.Length : 0;
                for (int j = 0; j < keywordsLength; j++)
                {
                    if (!_supportedKeywordsHash.Contains(sourceShader.keywords[j]))
                    {
                        _supportedKeywordsHash.Add(sourceShader.keywords[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first entry, in array order, whose source state accepts the material. When
        /// several entries could match, the earlier one wins, so the order of the array sets
        /// priority. With no match, config is default and the result is false.
        /// </summary>
        public bool TryGetMaterialConfiguration(Material material, out MaterialConfiguration config)
        {
            for (int i = 0; i < _configurations.Length; i++)
            {
                if (ShaderPipelineStateConfiguration.CheckMaterial(in _configurations[i].sourceShader, _supportedKeywordsHash, material))
                {
                    config = _configurations[i];
                    return true;
                }
            }

            config = default;
            return false;
        }
    }

    /// <summary>
    /// Base for per-shader code that reports a mesh's size and center for a given material;
    /// MaterialConfiguration.customConfig holds an instance.
    /// </summary>
    public abstract class ClusterInstancingShaderCustomConfiguration : ScriptableObject
    {
        /// <summary>
        /// This is the local size of the mesh projected in clip space by the perspective projection.
        /// This must take into account the whole range of possible deformations in vertex shader.
        /// </summary>
        public abstract float3 GetSize(Material material);

        /// <summary>
        /// This is the local center of the mesh projected in clip space by the perspective projection.
        /// This must take into account the whole range of possible deformations in vertex shader.
        /// </summary>
        public abstract float3 GetCenter(Material material);
    }


    /// <summary>
    /// Asset listing shader properties by name, each with a ClusterInstancingMaterialPropertyType;
    /// MaterialConfiguration.propertyConfig references one.
    /// </summary>
    [CreateAssetMenu(fileName = "ClusterInstancingShaderPropertyConfiguration", menuName = "Drasario/Graphics/ClusterInstancing/SerializerConfiguration/ClusterInstancingShaderPropertyConfiguration", order = 0)]
    public class ClusterInstancingShaderPropertyConfiguration : ScriptableObject
    {
        [Serializable]
        public struct Property
        {
            public string name;
            public ClusterInstancingMaterialPropertyType type;
        }

        public Property[] properties;
    }

    /// <summary>
    /// Groups references to the texture, mesh, cluster and spline big-file assets used for
    /// streaming.
    /// </summary>
    [CreateAssetMenu(fileName = "ClusterInstancingStreamingConfiguration", menuName = "Drasario/Graphics/ClusterInstancing/SerializerConfiguration/ClusterInstancingStreamingConfiguration", order = 0)]
    public class ClusterInstancingStreamingConfiguration : ScriptableObject
    {
        [SerializeField]
        public TextureBigFile textureBigFile;

        [SerializeField]
        public MeshBigFile meshBigFile;

        [SerializeField]
        public ClusterInstancingBigFile clusterBigFile;

        [SerializeField]
        public SplineBigFile splineBigFile;
    }

    /// <summary>
    /// Describes by name which physical texture arrays and virtual texture stacks each shader's
    /// texture properties read from; ConvertToIndices turns those names into indices for runtime
    /// use.
    /// </summary>
    [CreateAssetMenu(fileName = "ClusterInstancingTextureStreamingLayout", menuName = "Drasario/Graphics/ClusterInstancing/Streaming/ClusterInstancingTextureStreamingLayout", order = 0)]
    public class ClusterInstancingTextureStreamingLayout : ScriptableObject
    {
        [Serializable]
        public class TextureArrayConfiguration
        {
            public string propertyName;
            public string physicalTextureName;
        }

        /// <summary>
        /// A shader property read from a virtual texture stack: stackName selects a stack in
        /// virtualTextureStacks, and physicalTextureName selects a texture inside that stack.
        /// </summary>
        [Serializable]
        public class TextureVirtualConfiguration
        {
            public string propertyName;
            public string stackName;
            public string physicalTextureName;
        }

        [Serializable]
        public class ShaderConfiguration
        {
            public Shader shader;
            public TextureVirtualConfiguration[] textureVirtualProperties;
            public TextureArrayConfiguration[] textureArrayProperties;
        }

        /// <summary>
        /// Resolved form of TextureVirtualConfiguration: stackIndex indexes virtualTextureStacks,
        /// and physicalTextureIndex indexes that stack's own textures.
        /// </summary>
        public struct TexturePropertyVirtualLayout
        {
            public string propertyName;
            public uint stackIndex;
            public uint physicalTextureIndex;
        }

        /// <summary>
        /// Resolved form of TextureArrayConfiguration; physicalTextureIndex indexes textureArrays.
        /// </summary>
        public struct TexturePropertyArrayLayout
        {
            public string propertyName;
            public uint physicalTextureIndex;
        }

        public struct ShaderLayout
        {
            public Shader shader;
            public TexturePropertyVirtualLayout[] textureVirtualProperties;
            public TexturePropertyArrayLayout[] textureArrayProperties;
        }

        public StreamingTextureArrayPhysicalDescription[] textureArrays;
        public StreamingVirtualTextureStackDescription[] virtualTextureStacks;
        public ShaderConfiguration[] shaders;

        /// <summary>
        /// Builds one ShaderLayout per entry of shaders, in the same order, by replacing names with
        /// indices. Every stack name and texture name that a shader references must exist in
        /// virtualTextureStacks or textureArrays, because the lookups index the maps directly. All
        /// maps use Allocator.Temp and are disposed before returning, so nothing outlives the call.
        /// </summary>
        public ShaderLayout[] ConvertToIndices()
        {
            var layouts = new ShaderLayout[shaders.Length];

            // texture arrays lookup
            var nativeHashMapTexturePhysical = new NativeParallelHashMap<int, uint>(textureArrays.Length, Allocator.Temp);
            // Maps are keyed by string.GetHashCode of each name; the hashes never leave this call,
            // so they need not stay stable across runs.
            var nativeHashMapStack = new NativeParallelHashMap<int, uint>(virtualTextureStacks.Length, Allocator.Temp);
            // One texture-name map per stack, since texture indices are local to their stack;
            // ClearMemory keeps each element defined until it is created below.
            var nativeHashMapTexture = new NativeArray<NativeParallelHashMap<int, uint>>(virtualTextureStacks.Length, Allocator.Temp, NativeArrayOptions.ClearMemory);

            for (int i = 0; i < virtualTextureStacks.Length; i++)
            {
                ref var stack = ref virtualTextureStacks[i];
                var stackHash = stack.name.GetHashCode();
                nativeHashMapStack.Add(stackHash, (uint)i);
                nativeHashMapTexture[i] = new NativeParallelHashMap<int, uint>(stack.textures.Length, Allocator.Temp);
                // Example: stacks S0 with textures {t0,t1} and S1 with {t2} map S0 to 0 and S1 to
                // 1, and map t2 to 0 inside the map for S1.
                for (var l = 0U; l < stack.textures.Length; l++)
                {
                    var texture = stack.textures[l];
                    var textureHash = texture.name.GetHashCode();
                    nativeHashMapTexture[i].Add(textureHash, l);
                }
            }

            for (int i = 0; i < textureArrays.Length; i++)
            {
                ref var texture = ref textureArrays[i];
                nativeHashMapTexturePhysical.Add(texture.name.GetHashCode(), (uint)i);
            }

            // layouts
            for (var i = 0U; i < shaders.Length; i++)
            {
                var shaderRuntime = shaders[i];
                ref var layout = ref layouts[i];
                layout.shader = shaderRuntime.shader;
                layout.textureArrayProperties = new TexturePropertyArrayLayout[shaderRuntime.textureArrayProperties.Length];
                layout.textureVirtualProperties = new TexturePropertyVirtualLayout[shaderRuntime.textureVirtualProperties.Length];

                for (var j = 0U; j < shaderRuntime.textureVirtualProperties.Length; j++)
                {
                    var textureProperty = shaderRuntime.textureVirtualProperties[j];
                    var stackNameHash = textureProperty.stackName.GetHashCode();
                    var propertyNameHash = textureProperty.physicalTextureName.GetHashCode();
                    // The stack is found first, then the texture within that stack's map: with the
                    // example above, stackName S1 and physicalTextureName t2 give stackIndex 1 and
                    // physicalTextureIndex 0.
                    var stackIndex = nativeHashMapStack[stackNameHash];
                    var propertyIndex = nativeHashMapTexture[(int)stackIndex][propertyNameHash];

                    layout.textureVirtualProperties[j] = new TexturePropertyVirtualLayout
                    {
                        propertyName = textureProperty.propertyName,
                        stackIndex = stackIndex,
                        physicalTextureIndex = propertyIndex
                    };
                }

                for (var j = 0U; j < shaderRuntime.textureArrayProperties.Length; j++)
                {
                    var textureProperty = shaderRuntime.textureArrayProperties[j];
                    var propertyNameHash = textureProperty.physicalTextureName.GetHashCode();
                    // Texture arrays form one flat list, so the name maps straight to its index in
                    // textureArrays.
                    var textureIndex = nativeHashMapTexturePhysical[propertyNameHash];

                    layout.textureArrayProperties[j] = new TexturePropertyArrayLayout()
                    {
                        propertyName = textureProperty.propertyName,
                        physicalTextureIndex = textureIndex,
                    };
                }
            }

            nativeHashMapStack.Dispose();
            nativeHashMapTexturePhysical.Dispose();
            // Each per-stack map is disposed before the array that holds them, because disposing
            // the NativeArray alone does not free the maps stored in it.
            for (int i = 0; i < nativeHashMapTexture.Length; i++)
            {
                nativeHashMapTexture[i].Dispose();
            }

            nativeHashMapTexture.Dispose();

            return layouts;
        }
    }

    /// <summary>
    /// One placed instance: prefab index, world matrix, a flag for mirrored transforms and optional
    /// custom bytes.
    /// </summary>
    public struct ClusterInstancingWorldEntry
    {
        public int prefabIndex;
        public float4x4 transform;
        public bool invertedTransform;
        public byte[] customData;

        public static ClusterInstancingWorldEntry Create(int prefabIndex, float4x4 transform, bool invertedTransform, byte[] customData)
        {
            var entry = new ClusterInstancingWorldEntry
            {
                prefabIndex = prefabIndex,
                transform = transform,
                customData = customData,
                invertedTransform = invertedTransform
            };

            return entry;
        }

        /// <summary>
        /// The mirrored flag comes from the sign of the lossy scale product, so an odd number of
        /// negative axes sets it: (-1,1,1) or (-1,-1,-1) do, while (-1,-1,1) does not.
        /// </summary>
        public static ClusterInstancingWorldEntry Create(int prefabIndex, Transform transform, byte[] customData)
        {
            bool inverted = transform.lossyScale.x * transform.lossyScale.y * transform.lossyScale.z < 0;
            float4x4 m = transform.localToWorldMatrix;

            // When mirrored, the x and z axis columns are negated and the translation in c3 is
            // kept; for scale (-1,1,1) with no rotation, c0 becomes (1,0,0,0) and c2 becomes
            // (0,0,-1,0).
            if (inverted)
            {
                m.c0 *= -1;
                m.c2 *= -1;
            }

            return Create(prefabIndex, m, inverted, customData);
        }

        public static ClusterInstancingWorldEntry Create(int prefabIndex, Transform transform)
        {
            return Create(prefabIndex, transform, null);
        }

        /// <summary>
        /// Matrix4x4 converts implicitly to float4x4 here; the flag is taken as given rather than
        /// derived from the matrix, and customData is null.
        /// </summary>
        public static ClusterInstancingWorldEntry Create(int prefabIndex, Matrix4x4 transform, bool invertedTransform)
        {
            return Create(prefabIndex, transform, invertedTransform, null);
        }

        /// <summary>
        /// Packs entries into the transforms buffer starting at transformOffset, so slot
        /// transformOffset + i receives entry i. transformCount bounds the destination index, and
        /// entries that would reach or pass it are logged one by one and skipped rather than
        /// written. Example: offset 8, count 10 and four entries write entries 0 and 1 to slots 8
        /// and 9 and log entries 2 and 3.
        /// </summary>
        public static unsafe void Convert(ClusterInstancingWorldEntry[] entries, ClusterInstance* transforms, int transformOffset, int transformCount)
        {
            int iMax = entries.Length;
            for (int i = 0; i < iMax; i++)
            {
                var entry = entries[i];
                if (transformOffset + i < transformCount)
                {
                    transforms[transformOffset + i] = ClusterInstance.Pack(entry.transform, entry.invertedTransform, (uint)entry.prefabIndex, ClusterInstance.Type.Default, 0u, 1u);
                }
                else
                {
                    IDrasarioLogger.Log<GraphicsLogTag>("ClusterInstancingWorldEntry",
                        $"Not enough space in transforms for entry {i}");
                }
            }
        }
    }

    /// <summary>
    /// Prefab data captured for instancing: up to eight LODs of mesh renderers, the LOD switch
    /// heights packed as half floats in lodTransition, and a bounding sphere.
    /// </summary>
    public struct ClusterInstancingWorldPrefabLODGroup
    {
        public struct PrefabLOD
        {
            public PrefabRenderer[] renderers;
        }

        public struct PrefabRenderer
        {
            public Mesh mesh;
            public Material[] materials;
            public float4x4 localTransform;
            /// <summary>
            /// Set when the chain of local scales between the renderer and the LODGroup holds an
            /// odd number of mirroring scales.
            /// </summary>
            public bool inverted;

            // Light related infos
            public ShadowCastingMode shadowCastingMode;
            public MotionVectorGenerationMode motionVectorGenerationMode;
            public PrefabRendererLightmap lightmap;
        }

        public struct PrefabRendererLightmap
        {
            public int index;
            public Vector4 scaleOffset;
        }

        // LODGroup information
        public PrefabLOD[] lods;
        /// <summary>
        /// Eight 16-bit half-float transition heights, two per component: an even LOD slot in the
        /// high half and the following odd slot in the low half.
        /// </summary>
        public uint4 lodTransition;
        public Vector3 boundsCenter;
        public float boundsRadius;

        // Prefab information
        public AssetGUID guid;
        public string name;

        /// <summary>
        /// Captures a prefab in one of three ways: through its LODGroup, through the MeshRenderer
        /// on its root, or through all MeshRenderers in its children as a single LOD. Problems such
        /// as null materials are logged and capture continues; the one early return is the
        /// non-LODGroup case with no MeshRenderer at all.
        /// </summary>
        public static ClusterInstancingWorldPrefabLODGroup Create(GameObject prefab)
        {
            ClusterInstancingWorldPrefabLODGroup group = new ClusterInstancingWorldPrefabLODGroup();

            string prefabPath = string.Empty;
            var lodGroup = prefab.GetComponent<LODGroup>();

            group.name = prefab.name;
            group.guid = AssetGUID.Create(prefabPath);
            // lodTransition starts at zero because the slots are OR-ed into it below.
            group.lodTransition = uint4.zero;
            group.lods = null;

            if (lodGroup != null)
            {
                LOD[] lods = lodGroup.GetLODs();

                // Counts LODs holding at least one MeshRenderer; this sizes group.lods and is
                // capped at eight below.
                int activeRendererLists = 0;

                for (int i = 0; i < lodGroup.lodCount; i++)
                {
                    foreach (Renderer r in lods[i].renderers)
                    {
                        // Stops at the first MeshRenderer so each LOD is counted once.
                        if (r as MeshRenderer != null)
                        {
                            activeRendererLists++;
                            break;
                        }
                    }
                }

                if (activeRendererLists == 0)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingWorld", $"Prefab '{prefab.name}' not supported : no MeshRenderer found in all LODs.", prefab);
                }
                else if (activeRendererLists > 8)
                {
                    IDrasarioLogger.LogWarning<GraphicsLogTag>("ClusterInstancingWorld", $"Prefab '{prefab.name}' has more than 8 LODs, this is not supported. Using only the first 8 LODs.", prefab);
                }

                // Example: twelve qualifying LODs log the warning and allocate eight slots.
                activeRendererLists = Mathf.Min(activeRendererLists, 8);

                group.lods = new PrefabLOD[activeRendererLists];

                int activeRendererListIndex = 0;

                // 16, the width of one half-float slot in lodTransition.
                const int kBitsPerShorts = sizeof(ushort) * 8;

                // This walks lods in order until activeRendererLists entries are filled. A LOD
                // that fails the check below is skipped, and the next one is read instead.
                for (int i = 0; i < lodGroup.lodCount && activeRendererListIndex < activeRendererLists; i++)
                {
                    var lod = new PrefabLOD();
                    LOD currentLOD = lods[i];

                    Renderer[] renderers = currentLOD.renderers;
                    int numTotalMaterials = 0;

                    int numRenderers = 0;
                    // Only MeshRenderers count; other renderer types in the LOD are left out of
                    // both the material total and the renderer array.
                    for (int j = 0; j < renderers.Length; j++)
                    {
                        var r = renderers[j] as MeshRenderer;
                        if (r != null)
                        {
                            numTotalMaterials += r.sharedMaterials.Length;
                            numRenderers++;
                        }
                    }

                    // A LOD is kept only with at least one MeshRenderer and one material; a
                    // skipped LOD hands its slot to the next qualifying LOD, so group slot indices
                    // can differ from LODGroup indices.
                    if (numRenderers > 0 && numTotalMaterials > 0)
                    {
                        lod.renderers = new PrefabRenderer[numRenderers];

                        int rendererIndex = 0;

                        for (int j = 0; j < renderers.Length; j++)
                        {
                            var r = renderers[j] as MeshRenderer;
                            if (r != null)
                            {
                                Transform rTransform = r.transform;
                                Transform lodGroupTransform = lodGroup.transform;

                                // The walk below climbs parents from the renderer until it reaches
                                // the LODGroup transform, so the renderer must sit under it in the
                                // hierarchy. Mirroring is XOR-ed per level, so (-1,1,1) scales on
                                // both the renderer and its parent cancel to false.
                                float4x4 localTransform = rTransform.localToWorldMatrix;
                                bool inverted = false;
                                for (Transform t = rTransform; t != lodGroupTransform; t = t.parent)
                                {
                                    bool invertedPart = t.localScale.x * t.localScale.y * t.localScale.z < 0;
                                    inverted ^= invertedPart;
                                }

                                // localTransform is the renderer's world matrix brought into the
                                // LODGroup's local space, that is, the renderer relative to the
                                // group.
                                var renderer = new PrefabRenderer
                                {
                                    mesh = r.GetComponent<MeshFilter>().sharedMesh,
                                    materials = r.sharedMaterials,
                                    localTransform = math.mul((float4x4)lodGroupTransform.worldToLocalMatrix, localTransform),
                                    inverted = inverted,
                                    shadowCastingMode = r.shadowCastingMode,
                                    motionVectorGenerationMode = r.motionVectorGenerationMode,
                                    lightmap = new PrefabRendererLightmap()
                                    {
                                        index = r.lightmapIndex,
                                        scaleOffset = r.lightmapScaleOffset,
                                    }
                                };

                                lod.renderers[rendererIndex++] = renderer;

                                // Null materials are reported but kept in the array, so consumers
                                // still see one entry per shared material slot.
                                for (int k = 0; k < r.sharedMaterials.Length; k++)
                                {
                                    if (renderer.materials[k] == null)
                                    {
                                        IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingWorld",
                                            $"Material {k} in renderer '{r.name}' of prefab '{prefab.name}' is null.", prefab);
                                    }
                                }
                            }
                        }

                        // Packs the slot's screen-relative height as a half float: slot k goes to
                        // component k/2, shifted left 16 when k is even and not shifted when odd.
                        // Example: slot 0 lands in the high half of x, slot 1 in the low half of
                        // x, slot 5 in the low half of z.
                        uint relativeTransitionValueUnit16 = math.f32tof16(currentLOD.screenRelativeTransitionHeight);
                        group.lodTransition[activeRendererListIndex / 2] |= relativeTransitionValueUnit16 << ((activeRendererListIndex + 1) % 2 * kBitsPerShorts);
                        group.lods[activeRendererListIndex] = lod;
                        activeRendererListIndex++;
                    }
                    else
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingWorld",
                            $"No MeshRenderer or Material found in LOD {i} of {prefab.name}. Bypassing this LOD can result in undefined behaviours.", prefab);
                    }
                }

                // If the LODGroup contains more than 8 LODs, we need to transition to the last
                // LOD at its least limit.
                if (lodGroup.lodCount > 8)
                {
                    // Example: with ten LODs, the low half of w (slot 7) takes LOD 9's height
                    // instead of the eighth kept LOD's, while the mask keeps slot 6 in the high
                    // half.
                    uint relativeTransitionValueUnit16 = math.f32tof16(lods[lodGroup.lodCount - 1].screenRelativeTransitionHeight);
                    group.lodTransition[3] = (group.lodTransition[3] & 0xffff0000) | relativeTransitionValueUnit16;
                }

                // Bounds for the LODGroup path come from the LODGroup itself rather than from the
                // captured renderers.
                ComputeLODGroupBounds(prefab.GetComponent<LODGroup>(), out group.boundsCenter, out group.boundsRadius);
            }
            else
            {
                var r = prefab.GetComponent<MeshRenderer>();

                if (r == null)
                {
                    // Without a root MeshRenderer, every child MeshRenderer is merged into one
                    // LOD.
                    MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>();
                    if (renderers == null || renderers.Length == 0)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingWorld", $"No MeshRenderer found in prefab '{prefab.name}'.", prefab);
                        // Returns a default group, leaving name, lods and bounds unset.
                        return new ClusterInstancingWorldPrefabLODGroup();
                    }

                    for (int i = 0; i < renderers.Length; i++)
                    {
                        MeshRenderer meshRenderer = renderers[i];
                        for (int j = 0; j < meshRenderer.sharedMaterials.Length; j++)
                        {
                            if (meshRenderer.sharedMaterials[j] == null)
                            {
                                IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingWorld",
                                    $"Material {j} in renderer '{meshRenderer}' of '{prefab.name}' is null.", prefab);
                            }
                        }
                    }

                    group.lods = new PrefabLOD[1];

                    var prefabRenderers = new PrefabRenderer[renderers.Length];

                    for (int i = 0; i < renderers.Length; i++)
                    {
                        MeshRenderer meshRenderer = renderers[i];
                        // Child renderers get an identity localTransform and no mirroring flag,
                        // the same values as in the root-renderer case.
                        prefabRenderers[i] = new PrefabRenderer
                        {
                            mesh = meshRenderer.GetComponent<MeshFilter>().sharedMesh,
                            materials = meshRenderer.sharedMaterials,
                            localTransform = float4x4.identity,
                            inverted = false,
                            shadowCastingMode = meshRenderer.shadowCastingMode,
                            motionVectorGenerationMode = meshRenderer.motionVectorGenerationMode,
                            lightmap = new PrefabRendererLightmap
                            {
                                index = meshRenderer.lightmapIndex,
                                scaleOffset = meshRenderer.lightmapScaleOffset,
                            },
                        };
                    }

                    group.lods[0].renderers = prefabRenderers;
                    // Bounds here come from the captured meshes' own bounds.
                    ComputeLODGroupBounds(group.lods, out group.boundsCenter, out group.boundsRadius);
                }
                else
                {
                    // The root renderer alone becomes the single LOD; children are not inspected
                    // in this branch.
                    for (int i = 0; i < r.sharedMaterials.Length; i++)
                    {
                        if (r.sharedMaterials[i] == null)
                        {
                            IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingWorld", $"Material {i} in renderer '{r}' of '{prefab.name}' is null.", prefab);
                        }
                    }

                    group.lods = new PrefabLOD[1];

                    var renderer = new PrefabRenderer
                    {
                        mesh = r.GetComponent<MeshFilter>().sharedMesh,
                        materials = r.sharedMaterials,
                        localTransform = float4x4.identity,
                        inverted = false,
                        shadowCastingMode = r.shadowCastingMode,
                        motionVectorGenerationMode = r.motionVectorGenerationMode,
                        lightmap = new PrefabRendererLightmap
                        {
                            index = r.lightmapIndex,
                            scaleOffset = r.lightmapScaleOffset,
                        },
                    };

                    group.lods[0].renderers = new PrefabRenderer[] { renderer };
                    ComputeLODGroupBounds(group.lods, out group.boundsCenter, out group.boundsRadius);
                }
            }

            return group;
        }

        /// <summary>
        /// Unions the mesh bounds of every renderer in every LOD and reports the box center, with
        /// the half-diagonal as radius. The first renderer of each LOD seeds that LOD's box, so
        /// each LOD needs a first renderer with a mesh. Example: extents (1,2,2) give radius
        /// sqrt(1+4+4) = 3.
        /// </summary>
        private static void ComputeLODGroupBounds(PrefabLOD[] lods, out Vector3 center, out float radius)
        {
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);

            for (int i = 0, l = lods.Length; i < l; i++)
            {
                Bounds b = lods[i].renderers[0].mesh.bounds;
                for (int j = 1, l2 = lods[i].renderers.Length; j < l2; j++)
                {
                    if (lods[i].renderers[j].mesh != null)
                        b.Encapsulate(lods[i].renderers[j].mesh.bounds);
                }

                // The first LOD replaces the zero-sized starting box so that the origin is not
                // forced into the result.
                if (i == 0)
                    bounds = b;
                else
                    bounds.Encapsulate(b);
            }

            center = bounds.center;
            radius = Mathf.Sqrt(Vector3.Dot(bounds.extents, bounds.extents));
        }

        /// <summary>
        /// Reports the LODGroup's localReferencePoint as the center and its size times half of the
        /// square root of two as the radius. Example: size 4 gives radius 2 * 1.414, about 2.83.
        /// </summary>
        private static void ComputeLODGroupBounds(LODGroup lodGroup, out Vector3 center, out float radius)
        {
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);

            int numLods = lodGroup.lodCount;
            var lods = lodGroup.GetLODs();

            for (int i = 0; i < numLods; i++)
            {
                Bounds b = new Bounds(Vector3.zero, Vector3.zero);

                for (int j = 0, l2 = lods[i].renderers.Length; j < l2; j++)
                {
                    Renderer r = lods[i].renderers[j];
                    if (r != null)
                    {
                        if (b.size == Vector3.zero)
                            b = r.bounds;
                        else
                            b.Encapsulate(r.bounds);
                    }
                }

                if (bounds.size == Vector3.zero)
                    bounds = b;
                else
                    bounds.Encapsulate(b);
            }

            center = lodGroup.localReferencePoint;
            radius = lodGroup.size * 0.5f * SQRT2;
        }

        /// <summary>
        /// Square root of two, used to turn the LODGroup size into a radius.
        /// </summary>
        const float SQRT2 = 1.41421356237f;
    }
}
