/*
 * Handles decal seeds for the world spawner. It reads and writes lists of DecalSpawnSeed through
 * the shared serializer or from cooked binary output. It turns each seed into a registered decal
 * graphics object. Spawn resolves each of the seed's four material texture channels against the
 * terrain's decal texture big file, fills in hash, description, file handle and offset, then
 * registers the decal data and records the returned handle in the caller's living-instance
 * dictionary. Unspawn uses that recorded handle to unregister, so it has an effect only after
 * Spawn.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Unity.Mathematics;
using Drasario.Serialization;
using System.Diagnostics;
using Drasario.Graphics;
using static Drasario.Graphics.DecalTextures;
using Debug = UnityEngine.Debug;
using UnityEngine.Rendering;
using Drasario.Common;

namespace Drasario.Terrain
{
    public class DecalSpawnSystem : WorldSpawnSystem
    {

        /// <summary>
        /// Version bytes reported by GetCookInputLastVersion and GetCookOutputLastVersion;
        /// LoadCookOutputData takes its version from the stream and passes it to each seed instead.
        /// </summary>
        public const byte COOK_INPUT_DATA_LATEST_VERSION = 0;
        public const byte COOK_OUTPUT_DATA_LATEST_VERSION = 0;

        public override Type GetConvertibleComponentType()
        {
            return typeof(DrasarioDecal);
        }
        public override Type GetSeedType()
        {
            return typeof(DecalSpawnSeed);
        }

        /// <summary>
        /// Writes a flag saying whether a list exists, then the list. On read, a false flag leaves
        /// seeds untouched, while a true flag reads a typed list and appends its items to seeds,
        /// creating seeds if null and keeping any entries already there.
        /// </summary>
        public override void SerializeSeeds(ref List<ISpawnSeedBase> seeds, ISerializer serializer, byte parentDataVersion = 0)
        {
            bool hasDecalProbeSeeds = seeds != null;
            serializer.Serialize(ref hasDecalProbeSeeds, "HasDecalProbeSeeds");

            if (hasDecalProbeSeeds)
            {
                if (serializer.IsReading())
                {
                    // Deserialized as a typed list and copied item by item, because a
                    // List<DecalSpawnSeed> cannot be assigned to the List<ISpawnSeedBase> the
                    // caller holds.
                    List<DecalSpawnSeed> decalSeeds = new List<DecalSpawnSeed>();
                    serializer.SerializeObjects(ref decalSeeds, "DecalSeeds", serializer.GetCurrentVersion());
                    if(seeds == null) seeds = new List<ISpawnSeedBase>();
                    for (int i = 0, c = decalSeeds.Count; i < c; i++)
                    {
                        seeds.Add(decalSeeds[i]);
                    }
                }
                else // Writing
                {
                    serializer.SerializeObjects(ref seeds, "DecalSeeds", serializer.GetCurrentVersion());
                }
            }
        }

        /// <summary>
        /// Cooked layout is one version byte, a uint count, then count seeds, each read with that
        /// version. Example: version 0 and count 3 append three new seeds after whatever seeds
        /// already held.
        /// </summary>
        public override void LoadCookOutputData(ref List<ISpawnSeedBase> seeds, BinaryReader binaryReader)
        {
            byte version = binaryReader.ReadByte();

            uint resourceCount = binaryReader.ReadUInt32();

            if(seeds == null) seeds = new List<ISpawnSeedBase>();
            // Grows capacity by the incoming count up front so the adds below do not reallocate
            // repeatedly.
            seeds.Capacity += (int)resourceCount;

            if (resourceCount > 0)
            {
                for (uint i = 0; i < resourceCount; i++)
                {
                    var seed = new DecalSpawnSeed();
                    seed.LoadCookOutputData(binaryReader, version);
                    seeds.Add(seed);
                }
            }
        }

        //----------------------------------------------------------------------------------------------------------
        internal override void Spawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, int nodeAbsoluteIndex, TerrainBigFile terrainBigFile = null, HashSet<int> livingCollisionSeedInstances = null)
        {
            // A seed already in livingInstances is not spawned again; this return also keeps the
            // Dictionary.Add at the end from throwing on a duplicate key.
            DecalSpawnSeed decalSeed = (DecalSpawnSeed)seed;
            if (livingInstances.ContainsKey(seed))
            {
                return;
            }

            // terrainBigFile is used here, so Spawn needs a non-null one with its decal texture
            // big file loaded, despite the null default.
            TextureBigFileRoot textureBigFileRoot = terrainBigFile.DecalTextureBigFile.TOC.Root as TextureBigFileRoot;
            int channelCount = 4;
            for (int c = 0; c < channelCount; c++)
            {
                // Taken by ref so the updates below write straight into the seed's material data,
                // which is what gets registered.
                ref AsyncTextureInfo asyncTextureInfo = ref DecalMaterialData.GetChannel(ref decalSeed.data.materialData, c).asyncTextureInfo;
                if (asyncTextureInfo.hash.isValid == false) continue;

                // A hash missing from the big file's lookup is logged, the channel's hash is
                // replaced with a new Hash128, and the channel is skipped.
                if(terrainBigFile.DecalTextureBigFile.textureHashesToIndices.TryGetValue(asyncTextureInfo.hash, out uint index) == false)
                {
                    IDrasarioLogger.LogError<WorldSpawnManagerTags>("DecalSpawnSeed has invalid texture");
                    asyncTextureInfo.hash = new UnityEngine.Hash128();

                    continue;
                }

                // The looked-up index selects the matching entry in the root's texture table; the
                // channel's hash is then overwritten with that entry's source hash.
                ref Drasario.Graphics.TextureBigFileData textureBigFileData = ref textureBigFileRoot.texturesData[(int)index];

                asyncTextureInfo.hash = textureBigFileData.SrcHash;
                asyncTextureInfo.description = textureBigFileData.description;
                // Handle and byte offset depend on the big file type chosen in streaming
                // preferences; closeFile is set only for the Shattered type.
                asyncTextureInfo.handle = TextureBigFile.GetFileHandle(ref terrainBigFile.DecalTextureBigFile, TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse, index, out asyncTextureInfo.fileOffset);
                asyncTextureInfo.closeFile = TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse == StreamingPreferencesSettings.BigFileType.Shattered;
            }

            // Registered only after all channels were patched; the returned handle is what Unspawn
            // needs later.
            int manageItemInstanceHandle = GraphicsObjectManager<DecalManager, DecalData, DrasarioDecal>.Register(in decalSeed.data);

            livingInstances.Add(seed, new WorldSpawner.LivingInstanceData(manageItemInstanceHandle));
        }

        internal override void Unspawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, HashSet<int> livingCollisionSeedInstances = null, int nodeAbsoluteIndex = -1)
        {
            DecalSpawnSeed decalSeed = (DecalSpawnSeed)seed;
            // Seeds that were never spawned, or were already unspawned, are ignored.
            if (livingInstances.TryGetValue(seed, out WorldSpawner.LivingInstanceData livingInstanceDat))
            {
                GraphicsObjectManager<DecalManager, DecalData, DrasarioDecal>.Unregister(livingInstanceDat._instanceHandle);
                // Removing the entry lets a later Spawn of the same seed register it again.
                livingInstances.Remove(seed);
            }
        }

        //----------------------------------------------------------------------------------------------------------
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
