/*
 * Handles prefab instance seeds. It lists the rendering components allowed on source objects,
 * serializes seed lists, and loads cooked seeds grouped by prefab GUID. Spawn only logs an error
 * and records nothing, while Unspawn removes a cluster instancing batch for a seed that has an
 * entry in livingInstances. Unlike the other systems, the cooked layout nests seeds under a header
 * for each prefab.
 */
using System;
using System.IO;
using Drasario.Common;
using System.Collections.Generic;
using Drasario.Graphics.ClusterInstancing;
using Drasario.Serialization;

namespace Drasario.Terrain
{
    public class PrefabInstanceSpawnSystem : WorldSpawnSystem
    {
        //COOK_INPUT_DATA_LAST_VERSION of data to be cooked
        public const byte COOK_INPUT_DATA_LATEST_VERSION = 0;
        public const byte COOK_OUTPUT_DATA_LATEST_VERSION = 0;
        /// <summary>
        /// Built in the constructor from LODGroup, MeshRenderer and MeshFilter, and returned as is
        /// by GetAuthorisedComponents.
        /// </summary>
        List<Type> _authosiredComponents = null;

        public PrefabInstanceSpawnSystem()
        {
            _authosiredComponents = new List<Type>();
            _authosiredComponents.Add(typeof(UnityEngine.LODGroup));
            _authosiredComponents.Add(typeof(UnityEngine.MeshRenderer));
            _authosiredComponents.Add(typeof(UnityEngine.MeshFilter));

        }

        public override List<Type> GetAuthorisedComponents()
        {
            return _authosiredComponents;
        }
        public override Type GetConvertibleComponentType()
        {
            return null;
        }

        public override Type GetSeedType()
        {
            return typeof(PrefabInstanceSpawnSeed);
        }

        /// <summary>
        /// Unlike the other systems, no presence flag is written, so the stream holds only the list
        /// under the PrefabInstanceSpawnSeed key. Nothing is read or written when seeds is null. On
        /// read, results are appended after any seeds already in the list.
        /// </summary>
        public override void SerializeSeeds(ref List<ISpawnSeedBase> seeds, ISerializer serializer,byte parentDataVersion = 0)
        {
            if (seeds != null)
            {
                if (serializer.IsReading())
                {
                    List<PrefabInstanceSpawnSeed> newSeeds = new List <PrefabInstanceSpawnSeed>();
                    serializer.SerializeObjects(ref newSeeds, $"{nameof(PrefabInstanceSpawnSeed)}");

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
                    serializer.SerializeObjects(ref seeds, $"{nameof(PrefabInstanceSpawnSeed)}");
                }
            }
        }

        /// <summary>
        /// The stream holds a version byte, a uint32 prefab count, then for each prefab a GUID, a
        /// uint32 seed count and that many seed records. Every seed in a group gets the group's
        /// GUID after its record is read, overriding whatever the record set. The list is created
        /// only once a group has seeds, so seeds stays null when every count is zero.
        /// </summary>
        public override void LoadCookOutputData(ref List<ISpawnSeedBase> seeds, BinaryReader binaryReader)
        {
            byte cookOutputDataVersion = binaryReader.ReadByte();
            //Number of prefabs in cook file
            int prefabPathNbr = (int)binaryReader.ReadUInt32();
            // The pre-decrement runs the body exactly prefabPathNbr times: a count of 2 runs with
            // 1 and 0, then stops at -1, and a count of 0 runs nothing.
            while (--prefabPathNbr >= 0)
            {
                DrasarioGUID prefabGUID = default(DrasarioGUID);
                DrasarioGUID.ReadBinary(binaryReader, ref prefabGUID);

                //Number of seed
                uint seedsCount = binaryReader.ReadUInt32();
                if (seedsCount > 0)
                {
                    if (seeds == null)
                    {
                        seeds = new List<ISpawnSeedBase>();
                    }
                    seeds.Capacity += (int)seedsCount;

                    for (uint i = 0; i < seedsCount; ++i)
                    {
                        var seed = new PrefabInstanceSpawnSeed();
                        seed.LoadCookOutputData(binaryReader, cookOutputDataVersion);
                        seed.PrefabGUID = prefabGUID;
                        seeds.Add(seed);
                    }
                }
            }
        }

        /// <summary>
        /// Logs an error and adds no entry, so a later Unspawn for this seed finds nothing and logs
        /// the missing-seed error.
        /// </summary>
        internal override void Spawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, int nodeAbsoluteIndex, TerrainBigFile terrainBigFile, HashSet<int> livingCollisionSeedInstances = null)
        {
            IDrasarioLogger.LogError<WorldSpawnManagerTags>(GetType().Name, $"PrefabInstanceSpawnSystem not usabel in build");
        }

        internal override void Unspawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, HashSet<int> livingCollisionSeedInstances = null, int nodeAbsoluteIndex = -1)
        {
            // int.MaxValue marks an entry without a batch. Only real handles reach
            // RemoveInstanceBatch, and the entry is removed in both cases.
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
