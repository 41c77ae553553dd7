/*
 * Builds the texture side of cluster instancing in three steps. It first makes a table of texture
 * properties for each shader from the streaming layout. It then goes through every material,
 * registering its static textures and grouping its virtual textures into per-stack sets. A set
 * becomes a new slice, or reuses one an identical set already took. textureHash records where each
 * texture ended up, keyed by set or array, handle and property. Finally the two lists of texture
 * descriptions are handed to the static array system and the virtual texture system.
 */
using System.Collections.Generic;
using Drasario.Graphics.StreamingVirtualTextures;
using Unity.Collections;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    public partial struct ClusterTextureStreamer
    {
        /// <summary>
        /// Lays the textures of every material out as the layout asks: each shader's texture
        /// properties (its virtual ones, then its array ones, in the layout's order, the order the
        /// materials list their textures in) point either at a virtual texture stack or at a
        /// static texture array. The textures of one material in one stack form a set, which
        /// becomes one slice of that stack's indirection; identical sets share a slice. The hash
        /// then gives, for a set or array, a texture handle and a property, the index of the
        /// texture in the virtual texture system or in the static array system.
        /// </summary>
        public static unsafe ClusterTextureStreamer Create(
            ClusterInstancingTextureStreamingLayout layout,
            in StreamingVirtualTextureSettings virtualTextureSettings,
            in StreamingTextureArraySettings textureArraySettings,
            ClusterTextureAssetData* textures, int textureCount,
            ClusterInstancingShader* shaders, int shaderCount,
            ClusterInstancingMaterial* materials, int materialCount,
            ClusterInstancingMaterialProperty* materialProperties, byte* materialPropertiesData, int materialPropertiesDataSize)
        {
            var shaderLayouts = layout.ConvertToIndices();
            var stacks = layout.virtualTextureStacks;

            // virtualTextureCount and arrayTextureCount start at zero and grow while the
            // properties are created.
            var streamer = new ClusterTextureStreamer
            {
                virtualStackCount = (uint)stacks.Length,
                shaderTexturePropertyHdls = new ClusterShaderTexturePropertyHandle[shaderCount],
            };

            // Texture properties of each shader.
            var properties = new List<ClusterShaderTextureProperty>();
            // A shader is matched by the Hash128 of a layout's shader name; the first match wins,
            // and a shader without one gets a property count of 0.
            for (int s = 0; s < shaderCount; ++s)
            {
                var handle = new ClusterShaderTexturePropertyHandle { offset = (uint)properties.Count };
                for (int l = 0; l < shaderLayouts.Length; ++l)
                {
                    var shaderLayout = shaderLayouts[l];
                    if (shaderLayout.shader == null || Hash128.Compute(shaderLayout.shader.name) != shaders[s].shaderNameHash)
                        continue;

                    foreach (var property in shaderLayout.textureVirtualProperties)
                    {
                        // Virtual and array properties are numbered by separate counters across
                        // all shaders: shader A with 2 virtual and 1 array property, then shader B
                        // with 1 virtual, gives virtual 0, 1, array 0, then virtual 2.
                        properties.Add(CreateProperty(property.propertyName, property.physicalTextureIndex, property.stackIndex, streamer.virtualTextureCount++));
                    }
                    foreach (var property in shaderLayout.textureArrayProperties)
                    {
                        properties.Add(CreateProperty(property.propertyName, property.physicalTextureIndex, ClusterShaderTextureProperty.InvalidVirtualStackIndex, streamer.arrayTextureCount++));
                    }
                    break;
                }
                handle.count = (uint)properties.Count - handle.offset;
                streamer.shaderTexturePropertyHdls[s] = handle;
            }
            streamer.shaderTextureProperties = properties.ToArray();

            // The total counts every texture array plus every texture of every stack.
            streamer.totalPhysicalTextureCount = (uint)layout.textureArrays.Length;
            foreach (var stack in stacks)
                streamer.totalPhysicalTextureCount += (uint)stack.textures.Length;

            // Flat table indexed by material * stackCount + stack; uint.MaxValue marks a stack the
            // material does not use.
            streamer.materialSetIndices = new uint[materialCount * stacks.Length];
            for (int i = 0; i < streamer.materialSetIndices.Length; ++i)
                streamer.materialSetIndices[i] = uint.MaxValue;

            // Capacity allows one entry per material and property, at least 1.
            var hashCapacity = (uint)Mathf.Max(1, materialCount * Mathf.Max(1, properties.Count));
            streamer.textureHash = GraphicsUnsafeHash<ClusterTextureHashKey, uint>.Create(&ClusterTextureHashKey.AreEquals, hashCapacity, 512, Allocator.Persistent);
            // setHash only lives through this method and is disposed at the end.
            var setHash = GraphicsUnsafeHash<ClusterMaterialTextureSetKey, uint>.Create((uint)Mathf.Max(1, materialCount * stacks.Length), 512, Allocator.Temp);

            var staticTextures = new List<StreamingTextureArraySystem.TextureDescription>();
            var virtualTextures = new List<StreamingVirtualTextureIndirection.TextureDescription>();
            // (stack, slice, physical texture) to the index of its virtual texture.
            var virtualTextureIndices = new Dictionary<(uint, uint, uint), uint>();
            var sliceCounts = new uint[stacks.Length];
            // Sized to the property count of all shaders, which covers any single shader's count.
            var handles = new GraphicsBindlessTextureHandle[Mathf.Max(1, properties.Count)];

            for (int s = 0; s < shaderCount; ++s)
            {
                var propertyHandle = streamer.shaderTexturePropertyHdls[s];
                var shader = shaders[s];
                // A shader's materials are contiguous, starting at firstMaterialIndex.
                for (uint m = shader.firstMaterialIndex; m < shader.firstMaterialIndex + shader.materialCount; ++m)
                {
                    // The textures of the material, in the order of its texture properties.
                    var material = materials[m];
                    uint textureIndex = 0;
                    // Texture-typed material properties pair up by position with the shader's
                    // texture properties; extra ones are ignored, and one with a data size of zero
                    // gets an invalid handle.
                    for (int p = material.firstMaterialPropertyIndex; p < material.firstMaterialPropertyIndex + material.materialPropertyCount; ++p)
                    {
                        var materialProperty = materialProperties[p];
                        if (materialProperty.type != ClusterInstancingMaterialPropertyType.Texture)
                            continue;
                        if (textureIndex < propertyHandle.count)
                        {
                            handles[textureIndex] = materialProperty.description.size > 0
                                ? ClusterInstancingMaterialProperty.GetPropertyValue<GraphicsBindlessTextureHandle>(materialPropertiesData, materialPropertiesDataSize, materialProperty.dataHandle)
                                : GraphicsBindlessTextureHandle.Invalid;
                        }
                        ++textureIndex;
                    }
                    // Shader properties the material has no texture for get an invalid handle.
                    for (uint i = textureIndex; i < propertyHandle.count; ++i)
                        handles[i] = GraphicsBindlessTextureHandle.Invalid;

                    // Static textures.
                    for (uint i = 0; i < propertyHandle.count; ++i)
                    {
                        var property = streamer.shaderTextureProperties[propertyHandle.offset + i];
                        // This pass handles only array properties that have a valid texture.
                        if (ClusterShaderTextureProperty.IsVirtual(in property) || !GraphicsBindlessTextureHandle.IsValid(handles[i]))
                            continue;

                        // Array keys offset propertyIndex by virtualTextureCount so they never
                        // meet virtual keys: with 3 virtual properties, array property 0 is keyed
                        // as 3; virtualSetIndex carries the array index.
                        var key = new ClusterTextureHashKey { virtualSetIndex = property.arrayIndex, handle = handles[i], propertyIndex = streamer.virtualTextureCount + property.propertyIndex };
                        // AddUniqueElement returns true only for a new key, so a texture shared by
                        // several materials is described once.
                        if (GraphicsUnsafeHash<ClusterTextureHashKey, uint>.AddUniqueElement(ref streamer.textureHash, &key, out uint* value))
                        {
                            *value = (uint)staticTextures.Count;
                            // A handle's index selects the texture's asset data.
                            var texture = textures[handles[i].index];
                            staticTextures.Add(new StreamingTextureArraySystem.TextureDescription
                            {
                                guid = texture.guid,
                                handle = handles[i],
                                width = texture.width,
                                height = texture.height,
                                mipCount = texture.mipCount,
                                arrayIndex = property.arrayIndex,
                            });
                        }
                    }

                    // Virtual texture sets, one for each stack the material uses.
                    for (uint stackIndex = 0; stackIndex < stacks.Length; ++stackIndex)
                    {
                        ClusterMaterialTextureSetKey setKey = default;
                        ClusterMaterialTextureSetKey.Clear(&setKey, stackIndex);
                        // A set holds at most MaxTexturePerStack textures, even for a larger
                        // stack.
                        setKey.textureCount = (uint)Mathf.Min(stacks[stackIndex].textures.Length, (int)MaxTexturePerStack);
                        // Unused slots hold the invalid index, so two sets match only with the
                        // same textures in the same slots.
                        for (uint t = 0; t < setKey.textureCount; ++t)
                            setKey.textureIndices[t] = GraphicsBindlessTextureHandle.Invalid.index;

                        bool usesStack = false;
                        for (uint i = 0; i < propertyHandle.count; ++i)
                        {
                            var property = streamer.shaderTextureProperties[propertyHandle.offset + i];
                            // A property's arrayIndex picks its slot in the set; slots beyond
                            // textureCount are dropped.
                            if (property.virtualStackIndex == stackIndex && property.arrayIndex < setKey.textureCount && GraphicsBindlessTextureHandle.IsValid(handles[i]))
                            {
                                setKey.textureIndices[property.arrayIndex] = handles[i].index;
                                usesStack = true;
                            }
                        }

                        if (!usesStack)
                            continue;

                        // A new set takes the stack's next slice: two materials with the same
                        // stack-0 textures share slice 0, and a third, different one gets slice 1.
                        if (GraphicsUnsafeHash<ClusterMaterialTextureSetKey, uint>.AddUniqueElement(ref setHash, &setKey, out uint* slice))
                        {
                            *slice = sliceCounts[stackIndex]++;
                            for (uint t = 0; t < setKey.textureCount; ++t)
                            {
                                // Empty slots get no virtual texture.
                                if (setKey.textureIndices[t] == GraphicsBindlessTextureHandle.Invalid.index)
                                    continue;

                                var texture = textures[setKey.textureIndices[t]];
                                // Records the virtual texture index per (stack, slice, slot) for
                                // the property lookup below, including for materials that reuse
                                // the slice.
                                virtualTextureIndices[(stackIndex, *slice, t)] = (uint)virtualTextures.Count;
                                virtualTextures.Add(new StreamingVirtualTextureIndirection.TextureDescription
                                {
                                    guid = texture.guid,
                                    handle = new GraphicsBindlessTextureHandle { index = setKey.textureIndices[t] },
                                    width = texture.width,
                                    height = texture.height,
                                    mipCount = texture.mipCount,
                                    arrayIndex = t,
                                    stackIndex = stackIndex,
                                    materialSetIndex = *slice,
                                });
                            }
                        }

                        // Stored for new and shared sets alike.
                        streamer.materialSetIndices[m * stacks.Length + stackIndex] = *slice;

                        for (uint i = 0; i < propertyHandle.count; ++i)
                        {
                            var property = streamer.shaderTextureProperties[propertyHandle.offset + i];
                            // A property whose slot held no valid texture has no entry and is
                            // skipped.
                            if (property.virtualStackIndex != stackIndex || !virtualTextureIndices.TryGetValue((stackIndex, *slice, property.arrayIndex), out uint virtualTextureIndex))
                                continue;

                            // Virtual keys use the slice as virtualSetIndex and the property's own
                            // index.
                            var key = new ClusterTextureHashKey { virtualSetIndex = *slice, handle = handles[i], propertyIndex = property.propertyIndex };
                            if (GraphicsUnsafeHash<ClusterTextureHashKey, uint>.AddUniqueElement(ref streamer.textureHash, &key, out uint* value))
                                *value = virtualTextureIndex;
                        }
                    }
                }
            }

            // Only the temporary set hash is released; textureHash stays with the streamer.
            GraphicsUnsafeHash<ClusterMaterialTextureSetKey, uint>.Dispose(ref setHash);

            // Both systems are built only after every material has been walked and the description
            // lists are complete.
            streamer.staticSystem = StreamingTextureArraySystem.Create(in textureArraySettings, layout.textureArrays, staticTextures.ToArray());
            // The last argument tells Initialize whether any virtual texture exists.
            StreamingVirtualTexture.Initialize(in virtualTextureSettings, in stacks, virtualTextures.ToArray(), virtualTextures.Count > 0);

            return streamer;
        }

        /// <summary>
        /// Caches the shader property IDs of the name and of the name with "_TexelSize" appended.
        /// </summary>
        private static ClusterShaderTextureProperty CreateProperty(string propertyName, uint arrayIndex, uint virtualStackIndex, uint propertyIndex)
        {
            return new ClusterShaderTextureProperty
            {
                propertyName = propertyName,
                propertyID = Shader.PropertyToID(propertyName),
                sizePropertyID = Shader.PropertyToID(propertyName + "_TexelSize"),
                arrayIndex = arrayIndex,
                virtualStackIndex = virtualStackIndex,
                propertyIndex = propertyIndex,
            };
        }
    }
}
