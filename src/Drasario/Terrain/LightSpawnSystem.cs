/*
 * Turns DrasarioLight components into LightSpawnSeed objects and manages their lights at runtime.
 * Seeds come in either through the flag-then-list serializer path or from cooked binary data.
 * Spawn registers each seed's light data with GraphicsObjectManager and stores the returned handle
 * in the caller's livingInstances dictionary, keyed by seed. Unspawn looks that handle up to
 * unregister it, so both calls must be given the same dictionary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Unity.Mathematics;
using Drasario.Serialization;
using Drasario.Graphics;
using UnityEngine;
using Drasario.Common;

namespace Drasario.Terrain
{
    public class LightSpawnSystem : WorldSpawnSystem
    {
        /// <summary>
        /// Both cook versions are 0 and are reported through GetCookInputLastVersion and
        /// GetCookOutputLastVersion.
        /// </summary>
        public const byte COOK_INPUT_DATA_LATEST_VERSION = 0;
        public const byte COOK_OUTPUT_DATA_LATEST_VERSION = 0;

        public override Type GetConvertibleComponentType()
        {
            return typeof(DrasarioLight);
        }
        /// <summary>
        /// SpawnSeeds.Serialize uses this type as the dictionary key for the seeds this system
        /// reads and writes.
        /// </summary>
        public override Type GetSeedType()
        {
            return typeof(LightSpawnSeed);
        }

        /// <summary>
        /// Same flag-then-list layout as the decal system, under light field names.
        /// </summary>
        public override void SerializeSeeds(ref List<ISpawnSeedBase> seeds, ISerializer serializer, byte parentDataVersion = 0)
        {
            bool hasLightSeeds = seeds != null;
            serializer.Serialize(ref hasLightSeeds, "HasLightSeeds");

            if (hasLightSeeds)
            {
                if (serializer.IsReading())
                {
                    // A typed list lets the serializer build LightSpawnSeed objects; they are then
                    // appended after any seeds the caller's list already holds.
                    List<LightSpawnSeed> lightSeeds = new List<LightSpawnSeed>();
                    serializer.SerializeObjects(ref lightSeeds, "LightSeeds", serializer.GetCurrentVersion());
                    if(seeds == null) seeds = new List<ISpawnSeedBase>();
                    for (int i = 0, c = lightSeeds.Count; i < c; i++)
                    {
                        seeds.Add(lightSeeds[i]);
                    }
                }
                else // Writing
                {
                    // Writing hands over the base-typed list as it is; only reading needs the
                    // typed list.
                    serializer.SerializeObjects(ref seeds, "LightSeeds", serializer.GetCurrentVersion());
                }
            }
        }

        public override void LoadCookOutputData(ref List<ISpawnSeedBase> seeds, BinaryReader binaryReader)
        {
            // One version byte covers the whole block and is passed to every seed.
            byte version = binaryReader.ReadByte();

            uint resourceCount = binaryReader.ReadUInt32();

            if(seeds == null) seeds = new List<ISpawnSeedBase>();
            // Grows capacity ahead of the loop; a count above int.MaxValue wraps negative and
            // throws.
            seeds.Capacity += (int)resourceCount;

            if (resourceCount > 0)
            {
                // Seeds are read back to back, so with a count of 3 three seeds are read in order,
                // and each must consume exactly its own bytes or the seeds after it misread.
                for (uint i = 0; i < resourceCount; i++)
                {
                    var seed = new LightSpawnSeed();
                    seed.LoadCookOutputData(binaryReader, version);
                    seeds.Add(seed);
                }
            }
        }

        //----------------------------------------------------------------------------------------------------------
        internal override void Spawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, int nodeAbsoluteIndex, TerrainBigFile terrainBigFile = null, HashSet<int> livingCollisionSeedInstances = null)
        {
            // A seed of any other type makes this cast throw.
            LightSpawnSeed lightSeed = (LightSpawnSeed)seed;
            // Already spawned lights are skipped, so each seed holds at most one handle.
            if (livingInstances.ContainsKey(lightSeed))
            {
                return;
            }

            // The light data is passed by read-only reference, and the handle returned is what
            // Unspawn later releases.
            int manageItemInstanceHandle = GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Register(in lightSeed.data);
            livingInstances.Add(lightSeed, new WorldSpawner.LivingInstanceData(manageItemInstanceHandle));
        }

        internal override void Unspawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, HashSet<int> livingCollisionSeedInstances = null, int nodeAbsoluteIndex = -1)
        {
            LightSpawnSeed lightSeed = (LightSpawnSeed)seed;
            if (livingInstances.TryGetValue(lightSeed, out WorldSpawner.LivingInstanceData livingInstanceDat))
            {
                // The handle is released before the entry is removed, so a later Spawn registers
                // again.
                GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Unregister(livingInstanceDat._instanceHandle);
                livingInstances.Remove(lightSeed);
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
