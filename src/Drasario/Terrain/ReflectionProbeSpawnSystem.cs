/*
 * Turns reflection probe seeds into registrations with the reflection probe graphics manager, and
 * loads those seeds from serialized or cooked data. Spawn first fills in streaming information for
 * a probe's custom cube texture from the terrain big file. It then registers the seed's data and
 * stores the returned handle in livingInstances, and Unspawn unregisters that handle and drops the
 * entry. Unlike the multi-instance and prefab systems, it names a convertible component, which
 * feeds WorldSpawnSystemsSingleton.IsComponentConvertible.
 */
using System;
using System.IO;
using Drasario.Common;
using UnityEngine;
using System.Collections.Generic;
using Drasario.Graphics;
using Drasario.Serialization;
using Drasario.Streaming;

namespace Drasario.Terrain
{
    /// <summary>
    /// Reflection probe seeds are registered with the reflection probe graphics manager.
    /// DrasarioReflectionProbe is the component this system converts.
    /// </summary>
    public class ReflectionProbeSpawnSystem : WorldSpawnSystem
    {
        public const byte COOK_INPUT_DATA_LATEST_VERSION = 0;
        public const byte COOK_OUTPUT_DATA_LATEST_VERSION = 0;

        /// <summary>
        /// The singleton adds this type to its convertible component set.
        /// </summary>
        public override Type GetConvertibleComponentType()
        {
            return typeof(DrasarioReflectionProbe);
        }

        public override Type GetSeedType()
        {
            return typeof(ReflectionProbeSpawnSeed);
        }

        /// <summary>
        /// A bool under HasReflectionProbeSeeds comes before the list so readers know whether the
        /// list follows. Reading appends the deserialized seeds to seeds, creating it if null, and
        /// keeps existing entries.
        /// </summary>
        public override void SerializeSeeds(ref List<ISpawnSeedBase> seeds, ISerializer serializer, byte parentDataVersion = 0)
        {
            bool bHasSeeds = seeds != null;
            serializer.Serialize(ref bHasSeeds, "HasReflectionProbeSeeds");

            if (bHasSeeds)
            {
                if (serializer.IsReading())
                {
                    List<ReflectionProbeSpawnSeed> newSeeds = new List<ReflectionProbeSpawnSeed>();
                    serializer.SerializeObjects(ref newSeeds, "ReflectionProbeSeeds");

                    if (seeds == null)
                    {
                        seeds = new List<ISpawnSeedBase>();
                    }

                    int cachedSeedCount = newSeeds.Count;
                    for (int i = 0; i < cachedSeedCount; i++)
                    {
                        seeds.Add(newSeeds[i]);
                    }
                }
                else
                {
                    serializer.SerializeObjects(ref seeds, "ReflectionProbeSeeds");
                }
            }
        }

        /// <summary>
        /// Reads a version byte, a uint32 count, then count seed records decoded with that version.
        /// Capacity grows by count first so the appends don't reallocate, and seeds is non-null on
        /// return even for a count of zero.
        /// </summary>
        public override void LoadCookOutputData(ref List<ISpawnSeedBase> seeds, BinaryReader binaryReader)
        {
            byte cookOutputDataVersion = binaryReader.ReadByte();

            uint seedsCount = binaryReader.ReadUInt32();
            if (seeds == null)
            {
                seeds = new List<ISpawnSeedBase>();
            }
            seeds.Capacity += (int)seedsCount;
            if (seedsCount > 0)
            {
                for (uint i = 0; i < seedsCount; ++i)
                {
                    var seed = new ReflectionProbeSpawnSeed();
                    seed.LoadCookOutputData(binaryReader, cookOutputDataVersion);
                    seeds.Add(seed);
                }
            }
        }

        /// <summary>
        /// A seed already in livingInstances returns at once, so a probe is never registered twice.
        /// terrainBigFile must be non-null whenever the seed has a valid custom texture hash,
        /// because its reflection probe texture big file is dereferenced in that case.
        /// </summary>
        internal override void Spawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, int nodeAbsoluteIndex, TerrainBigFile terrainBigFile = null, HashSet<int> livingCollisionSeedInstances = null)
        {
            ReflectionProbeSpawnSeed reflectionProbeSeed = seed as ReflectionProbeSpawnSeed;

            if (livingInstances.ContainsKey(seed))
            {
                return;
            }

            // SETUP TEXTURE ASYNC INFO
            Hash128 customTextureHash = reflectionProbeSeed.customTextureHash;
            if (customTextureHash.isValid)
            {
                TextureCubeBigFileRoot gpuBigFileRoot = terrainBigFile.ReflectionProbeTextureBigFile.TOC.Root as TextureCubeBigFileRoot;

                // A hash missing from the big file's index is logged, and the probe is still
                // registered below, only without async texture info.
                if (!terrainBigFile.ReflectionProbeTextureBigFile.textureHashesToIndices.TryGetValue(customTextureHash, out uint index))
                {
                    IDrasarioLogger.LogError<WorldSpawnManagerTags>("ReflectionProbeSpawnSeed has invalid texture");
                }
                else
                {
                    // The index taken from textureHashesToIndices also selects the texture's entry
                    // in the table of contents root, which supplies its description.
                    TextureCubeBigFileData data = gpuBigFileRoot.texturesData[(int)index];

                    var asyncInfo = new ReflectionProbeData.AsyncTextureInfo();
                    asyncInfo.hash        = customTextureHash;
                    asyncInfo.description = data.description;
                    // GetFileHandle takes the configured big file type and writes the texture's
                    // byte offset into fileOffset. closeFile is set only for the Shattered type.
                    asyncInfo.fileHandle  = TextureCubeBigFile.GetFileHandle(ref terrainBigFile.ReflectionProbeTextureBigFile, StreamingPreferencesSettings.Instance.BigFileTypeToUse, index, out asyncInfo.fileOffset);
                    asyncInfo.closeFile   = StreamingPreferencesSettings.Instance.BigFileTypeToUse == StreamingPreferencesSettings.BigFileType.Shattered;

                    reflectionProbeSeed.data.customTextureAsyncInfo = asyncInfo;
                }
            }

            // Registration happens after customTextureAsyncInfo was set on the seed's data, so the
            // manager receives the texture streaming information with it.
            int instanceHandle = GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Register(in reflectionProbeSeed.data);
            livingInstances.Add(seed, new WorldSpawner.LivingInstanceData(instanceHandle));
        }

        internal override void Unspawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, HashSet<int> livingCollisionSeedInstances = null, int nodeAbsoluteIndex = -1)
        {
            ReflectionProbeSpawnSeed reflectionProbeSeed = seed as ReflectionProbeSpawnSeed;
            // A seed with no entry is ignored silently, unlike the multi-instance and prefab
            // systems, which log an error.
            if (livingInstances.TryGetValue(reflectionProbeSeed, out WorldSpawner.LivingInstanceData livingInstanceData))
            {
                GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Unregister(livingInstanceData._instanceHandle);
                livingInstances.Remove(seed);
            }
        }
        internal override byte GetCookInputLastVersion()
        {
            return COOK_INPUT_DATA_LATEST_VERSION;
        }

        internal override byte GetCookOutputLastVersion()
        {
            return COOK_OUTPUT_DATA_LATEST_VERSION;
        }
    }
}
