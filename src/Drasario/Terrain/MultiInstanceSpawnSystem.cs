/*
 * Streams multi-instance seeds into the cluster instancing renderer, one instance batch per seed,
 * and loads those seeds from serialized or cooked data. Seeds arrive through SerializeSeeds or
 * LoadCookOutputData and are appended to a list the caller owns. The spawner then passes each seed
 * to Spawn, which records the batch handle in the shared livingInstances dictionary keyed by seed.
 * Unspawn uses that entry to remove the batch and drop the key.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Graphics.ClusterInstancing;
using Drasario.Serialization;


namespace Drasario.Terrain
{
    public class MultiInstanceSpawnSystem : WorldSpawnSystem
    {
        //COOK_INPUT_DATA_LAST_VERSION of data to be cooked
        public const byte COOK_INPUT_DATA_LATEST_VERSION = 0;
        /// <summary>
        /// The GetCook...LastVersion overrides return these constants. The output version used
        /// while loading is the byte read from the stream, not this constant.
        /// </summary>
        public const byte COOK_OUTPUT_DATA_LATEST_VERSION = 0;

        /// <summary>
        /// Null means no scene component converts into this system, so this system adds nothing to
        /// IsComponentConvertible.
        /// </summary>
        public override Type GetConvertibleComponentType()
        {
            return null;
        }

        public override Type GetSeedType()
        {
            return typeof(MultiInstanceSpawnSeed);
        }

        /// <summary>
        /// A bool flag is written first so a reader knows whether the list follows; a null list on
        /// write stores only false. On read, seeds are deserialized into a typed list and appended
        /// to seeds, which is created if null, so entries already present are kept.
        /// </summary>
        public override void SerializeSeeds(ref List<ISpawnSeedBase> seeds, ISerializer serializer, byte parentDataVersion = 0)
        {
            bool bHasSeeds = seeds != null;
            serializer.Serialize(ref bHasSeeds, "HasMultiInstanceSeeds");

            if (bHasSeeds)
            {
                if (serializer.IsReading())
                {
                    List<MultiInstanceSpawnSeed> newSeeds = new List<MultiInstanceSpawnSeed>();
                    serializer.SerializeObjects(ref newSeeds, "MultiInstanceSeeds");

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
                    serializer.SerializeObjects(ref seeds, "MultiInstanceSeeds");
                }
            }
        }

        /// <summary>
        /// The stream holds a version byte, a uint32 seed count, then that many seed records, each
        /// decoded by the seed using the version byte. Capacity grows by the count first so the
        /// adds don't reallocate: 3 existing seeds at capacity 4 plus a count of 10 gives capacity
        /// 14. A count of zero still leaves seeds non-null.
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
                    var seed = new MultiInstanceSpawnSeed();
                    seed.LoadCookOutputData(binaryReader, cookOutputDataVersion);
                    seeds.Add(seed);
                }
            }
        }

        /// <summary>
        /// Returns at once if the seed already has an entry, so repeated calls don't create a
        /// second batch. The entry is added only when the batch add reports Success; on any other
        /// result the seed stays absent and a later Unspawn logs an error for it.
        /// </summary>
        internal override void Spawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, int nodeAbsoluteIndex, TerrainBigFile terrainBigFile = null, HashSet<int> livingCollisionSeedInstances = null)
        {
            MultiInstanceSpawnSeed multiInstanceSeed = seed as MultiInstanceSpawnSeed;

            if (livingInstances.ContainsKey(seed))
            {
                return;
            }

            int batchHandleIndex = int.MaxValue;
            var instances = multiInstanceSeed.ToNativeArray();
            ClusterInstanceStreamerCPU.Feedback feedback = ClusterInstancing.AddNativeArrayInstanceBatch(in instances);

            if(feedback.result == ClusterInstanceStreamerCPU.FeedbackResult.Success)
            {
                batchHandleIndex = (int)feedback.handle.index;
                livingInstances.Add(seed, new WorldSpawner.LivingInstanceData(batchHandleIndex));

            }
           
            // The seed's native pointer is released whether or not the batch was added, after the
            // batch call has used the array.
            multiInstanceSeed.ReleasePtr();
        }

        /// <summary>
        /// int.MaxValue marks an entry with no batch, so only real handles reach
        /// RemoveInstanceBatch, and the key is removed either way. A seed with no entry is logged
        /// as an error and left untouched.
        /// </summary>
        internal override void Unspawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, HashSet<int> livingCollisionSeedInstances = null, int nodeAbsoluteIndex = -1)
        {
            if (livingInstances.TryGetValue(seed, out WorldSpawner.LivingInstanceData livingInstanceData))
            {
                if (livingInstanceData._instanceHandle != int.MaxValue)
                {
                    var handle = new ClusterInstanceStreamerCPU.BatchHandle { index = (uint)livingInstanceData._instanceHandle };
                    ClusterInstancing.RemoveInstanceBatch(in handle);
                }

                livingInstances.Remove(seed);
            }
            else
            {
                IDrasarioLogger.LogError<WorldSpawnManagerTags>(GetType().Name, $"We try to unspawn a seed that doesn't exist (never created or already destroyed), this shouldn't happen");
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
