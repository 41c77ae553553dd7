/*
 * Defines the contract each spawn system implements for one seed type. A system names its seed and
 * component types, reads and writes seed lists, loads cooked seeds, spawns and unspawns them
 * against the shared livingInstances dictionary, and reports cook data versions.
 * WorldSpawnSystemsSingleton creates one instance of each concrete subclass through its
 * parameterless constructor and keys it by GetSeedType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Common;
using UnityEngine;
using Drasario.Serialization;
using Unity.Collections;

namespace Drasario.Terrain
{
    public abstract class WorldSpawnSystem
    {
        #region WORLD SPAWN SYSTEM API

        public abstract Type GetConvertibleComponentType();

        public abstract Type GetSeedType();

        public abstract void SerializeSeeds(ref List<ISpawnSeedBase> seeds, ISerializer serializer, byte parentDataVersion = 0);

        public abstract void LoadCookOutputData(ref List<ISpawnSeedBase> seeds, BinaryReader binaryReader);

        internal abstract void Spawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, int nodeAbsoluteIndex, TerrainBigFile terrainBigFile = null, HashSet<int> livingCollisionSeedInstances = null);

        internal abstract void Unspawn(ISpawnSeedBase seed, Dictionary<ISpawnSeedBase, WorldSpawner.LivingInstanceData> livingInstances, HashSet<int> livingCollisionSeedInstances = null, int nodeAbsoluteIndex = -1);
        internal abstract byte GetCookInputLastVersion();
        internal abstract byte GetCookOutputLastVersion();
        /// <summary>
        /// Null by default, which adds no types to the singleton's authorised component set.
        /// </summary>
        public virtual List<Type> GetAuthorisedComponents()
        {
            return null;
        }

        #endregion
    }
}
