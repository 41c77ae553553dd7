/*
 * Declares the seed type for static collision multi-instances and the scene components allowed
 * alongside it, and loads those seeds from serialized or cooked data into a list the caller owns.
 * Its Spawn and Unspawn leave livingInstances unchanged, so these seeds are carried in the seed
 * collections without creating any live instance here.
 * WorldSpawnSystemsSingleton.ResetCollisionSeeds replaces their list with an empty one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Unity.Physics.Authoring;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Physics.DOTS;

namespace Drasario.Terrain
{
    public class MultiInstanceStaticCollisionSpawnSystem : WorldSpawnSystem
    {
        //COOK_INPUT_DATA_LAST_VERSION of data to be cooked
        public const byte COOK_INPUT_DATA_LATEST_VERSION = 0;
        public const byte COOK_OUTPUT_DATA_LATEST_VERSION = 0;

        /// <summary>
        /// Evaluates to MultiInstanceStaticCollisionSpawnSeeds, and the presence flag key adds a
        /// Has prefix, so renaming the seed type changes both serialized keys.
        /// </summary>
        private static readonly string SERIALIZE_KEY_NAME = $"{nameof(MultiInstanceStaticCollisionSpawnSeed)}s";

        /// <summary>
        /// Filled once in the constructor. The singleton merges it into its authorised component
        /// set, which it builds once and never refreshes.
        /// </summary>
        List<Type> _authosiredComponents = null;

        /// <summary>
        /// Lists the mesh collider plus the physics authoring components that may sit on objects
        /// feeding this system.
        /// </summary>
        public MultiInstanceStaticCollisionSpawnSystem()
        {
            _authosiredComponents = new List<Type>();
            _authosiredComponents.Add(typeof(UnityEngine.MeshCollider));
            _authosiredComponents.Add(typeof(PhysicsShapeAuthoring));
            _authosiredComponents.Add(typeof(PhysicsBodyAuthoring));
            _authosiredComponents.Add(typeof(PhysicsMaterialExtraInfosComponentAuthoring));
        }

        /// <summary>
        /// Returns the stored list itself, so a caller that edits it changes this system's set.
        /// </summary>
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
            return typeof(MultiInstanceStaticCollisionSpawnSeed);
        }

        /// <summary>
        /// Uses the same flag-then-list layout as the other systems: a bool under
        /// HasMultiInstanceStaticCollisionSpawnSeeds, then the list when present. Reading appends
        /// the typed results to seeds, creating the list when null.
        /// </summary>
        public override void SerializeSeeds(ref List<ISpawnSeedBase> seeds, ISerializer serializer, byte parentDataVersion = 0)
        {
            bool bHasSeeds = seeds != null;
            serializer.Serialize(ref bHasSeeds, $"Has{SERIALIZE_KEY_NAME}");
            if (bHasSeeds)
            {
                if (serializer.IsReading())
                {
                    List<MultiInstanceStaticCollisionSpawnSeed> newSeeds = new List<MultiInstanceStaticCollisionSpawnSeed>();
                    serializer.SerializeObjects(ref newSeeds, $"{SERIALIZE_KEY_NAME}");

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
                    serializer.SerializeObjects(ref seeds, $"{SERIALIZE_KEY_NAME}");
                }
            }
        }

        /// <summary>
        /// The stream holds a version byte, a uint32 count, then count seed records decoded with
        /// that version. Capacity is raised by count before adding, and seeds is non-null on
        /// return.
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
                    var seed = new MultiInstanceStaticCollisionSpawnSeed();
                    seed.LoadCookOutputData(binaryReader, cookOutputDataVersion);

                    seeds.Add(seed);
                }
            }
        }

        /// <summary>
        /// Leaves livingInstances untouched, so the seed is never recorded as living.
        /// </summary>
        internal override void Spawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, int nodeAbsoluteIndex, TerrainBigFile terrainBigFile = null, HashSet<int> livingCollisionSeedInstances = null)
        {
        }

        internal override void Unspawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, HashSet<int> livingCollisionSeedInstances = null, int nodeAbsoluteIndex = -1)
        {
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
