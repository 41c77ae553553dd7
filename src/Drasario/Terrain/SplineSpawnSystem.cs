/*
 * Reads and writes spline seeds in two formats: a round trip through ISerializer and a read of
 * binary cook output. There are no runtime instances, so spline seeds only feed the seed lists.
 * GetSeedType supplies the key under which WorldSpawnSystemsSingleton stores this system, and that
 * key lets cook-output sections for spline seeds reach LoadCookOutputData here.
 */
using System;
using System.IO;
using Drasario.Common;
using Drasario.Serialization;
using System.Collections.Generic;

namespace Drasario.Terrain
{
    /// <summary>
    /// Spline seeds are only loaded and saved. Spawn and Unspawn only log errors.
    /// </summary>
    public class SplineSpawnSystem : WorldSpawnSystem
    {
        public const byte COOK_INPUT_DATA_LATEST_VERSION = 0;
        public const byte COOK_OUTPUT_DATA_LATEST_VERSION = 0;

        /// <summary>
        /// Returning null adds no convertible component type to the singleton's list.
        /// </summary>
        public override Type GetConvertibleComponentType()
        {
            return null;
        }

        /// <summary>
        /// This type is the dictionary key for the system, so no other system may return it, or the
        /// dictionary Add throws.
        /// </summary>
        public override Type GetSeedType()
        {
            return typeof(SplineSpawnSeed);
        }

        /// <summary>
        /// Presence flag, then the seed list under the "SplineSeeds" key. Reading appends to any
        /// existing list.
        /// </summary>
        public override void SerializeSeeds(ref List<ISpawnSeedBase> seeds, ISerializer serializer, byte parentDataVersion = 0)
        {
            bool bHasSeeds = seeds != null;
            // When reading, this call overwrites bHasSeeds with the stored flag, so a null list
            // that was saved loads no seeds.
            serializer.Serialize(ref bHasSeeds, "HasSplineSeeds");

            if (bHasSeeds)
            {
                if (serializer.IsReading())
                {
                    // Seeds are read into a typed list and then added one by one to the base-typed
                    // list. For example, 2 existing seeds plus 3 read gives 5.
                    List<SplineSpawnSeed> newSeeds = new List<SplineSpawnSeed>();
                    serializer.SerializeObjects(ref newSeeds, "SplineSeeds");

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
                    serializer.SerializeObjects(ref seeds, "SplineSeeds");
                }
            }
        }

        /// <summary>
        /// Layout: version byte, uint seed count, then each seed's data.
        /// </summary>
        public override void LoadCookOutputData(ref List<ISpawnSeedBase> seeds, BinaryReader binaryReader)
        {
            // The same version byte is passed to every seed so each one parses its own layout.
            byte cookOutputDataVersion = binaryReader.ReadByte();

            uint seedsCount = binaryReader.ReadUInt32();
            if (seeds == null)
            {
                seeds = new List<ISpawnSeedBase>();
            }
            // For example, a count of 4 on a new list raises the capacity from 0 to 4.
            seeds.Capacity += (int)seedsCount;

            if (seedsCount > 0)
            {
                for (uint i = 0; i < seedsCount; ++i)
                {
                    var seed = new SplineSpawnSeed();
                    // Each seed consumes its bytes from the shared reader, so the next seed starts
                    // where this one stopped.
                    seed.LoadCookOutputData(binaryReader, cookOutputDataVersion);

                    seeds.Add(seed);
                }
            }
        }

        /// <summary>
        /// This system has no runtime instances to create or remove.
        /// </summary>
        internal override void Spawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, int nodeAbsoluteIndex, TerrainBigFile terrainBigFile = null, HashSet<int> livingCollisionSeedInstances = null)
        {
            // Nothing is added to livingInstances, so the seed is never recorded as living.
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name, $"Spawn shouldn't be called.");
        }

        internal override void Unspawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, HashSet<int> livingCollisionSeedInstances = null, int nodeAbsoluteIndex = -1)
        {
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name, $"Unspawn shouldn't be called.");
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
