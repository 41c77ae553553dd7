/*
 * Component that spawns and unspawns the seeds of a streamed terrain node, and also runs in edit
 * mode. Spawn and Unspawn walk the seeds grouped by runtime type. For each type they fetch the
 * matching system from a shared singleton and pass it every seed together with this component's
 * live-instance map. The bigfile set through the write-only property goes only to spawn calls.
 * When the component is disabled, every instance still in the map is unspawned and the map is
 * cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;

namespace Drasario.Terrain
{
    [ExecuteInEditMode]
    public class WorldSpawner : MonoBehaviour
    {
        private TerrainBigFile _terrainBigFile;
        public TerrainBigFile TerrainBigFile
        {
            set { _terrainBigFile = value; }
        }

        /// <summary>
        /// Keyed by seed object and handed to the spawn systems, which are the only shown code that
        /// can add entries; TryGetLivingInstance only reads it.
        /// </summary>
        private Dictionary<ISpawnSeedBase, LivingInstanceData> _livingInstances = new Dictionary<ISpawnSeedBase, LivingInstanceData>();
        /// <summary>
        /// Passed only to Unspawn calls; this class never reads it itself.
        /// </summary>
        private HashSet<int> _livingCollisionSeedInstances = new HashSet<int>();

        public void Spawn(SpawnSeeds seeds, int nodeAbsoluteIndex)
        {
            // An inactive or disabled spawner ignores the request, so seeds given while it is
            // disabled are never spawned.
            if (!isActiveAndEnabled)
            {
                return;
            }

            IEnumerable<KeyValuePair<System.Type, List<ISpawnSeedBase>>> spawnSeedsEnumerator = null;
            if (seeds != null && seeds.TryGetSpawnSeedsEnumerator(ref spawnSeedsEnumerator))
            {
                foreach (var seedsArray in spawnSeedsEnumerator)
                {
                    WorldSpawnSystem system = WorldSpawnSystemsSingleton.Instance.GetSystem(seedsArray.Key);
                    // The try wraps one type group, so an exception skips the rest of that type's
                    // seeds while later types still spawn.
                    try
                    {
                        foreach (var seed in seedsArray.Value)
                        {
                            system.Spawn(seed, _livingInstances, nodeAbsoluteIndex, _terrainBigFile, null);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        IDrasarioLogger.LogError<TerrainTags>(GetType().Name + " - Error in spawn system: " + system.GetType().Name, ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace, null);
                    }
                }
            }
        }

        public void Unspawn(SpawnSeeds seeds, int nodeAbsoluteIndex)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            IEnumerable<KeyValuePair<System.Type, List<ISpawnSeedBase>>> spawnSeedsEnumerator = null;
            if (seeds != null && seeds.TryGetSpawnSeedsEnumerator(ref spawnSeedsEnumerator))
            {
                foreach (var seedsArray in spawnSeedsEnumerator)
                {
                    WorldSpawnSystem system = WorldSpawnSystemsSingleton.Instance.GetSystem(seedsArray.Key);
                    // Unlike Spawn there is no exception handling here, so a failing system aborts
                    // the whole unspawn call.
                    foreach (var seed in seedsArray.Value)
                    {
                        system.Unspawn(seed, _livingInstances, _livingCollisionSeedInstances, nodeAbsoluteIndex);
                    }
                }
            }
        }

        public bool TryGetLivingInstance(ISpawnSeedBase spawnSeed, out int livingInstanceHandle)
        {
            if (_livingInstances.TryGetValue(spawnSeed, out LivingInstanceData data))
            {
                livingInstanceHandle = data._instanceHandle;
                return true;
            }

            // A handle of -1 means no living instance for this seed.
            livingInstanceHandle = -1;
            return false;
        }

        private void OnDisable()
        {
            if (_livingInstances.Count > 0)
            {
                // The keys are copied first because Unspawn receives this same dictionary and may
                // remove entries while the loop runs.
                ISpawnSeedBase[] keys = new ISpawnSeedBase[_livingInstances.Count];
                _livingInstances.Keys.CopyTo(keys, 0);
                foreach (var seed in keys)
                {
                    WorldSpawnSystem system = WorldSpawnSystemsSingleton.Instance.GetSystem(seed.GetType());
                    // -1 is passed as the node index because this teardown is not tied to any one
                    // node.
                    system.Unspawn(seed, _livingInstances, _livingCollisionSeedInstances, -1);
                }
                // Clear removes any entry the systems left in place.
                _livingInstances.Clear();
            }
        }

        internal class LivingInstanceData
        {
            public int _instanceHandle;
            public LivingInstanceData(int instanceHandle)
            {
                _instanceHandle = instanceHandle;
            }
        }
    }
}
