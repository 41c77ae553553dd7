/*
 * Keeps a list of terrain loaders and lets coroutines wait until terrain streaming settles.
 * Loaders are added and removed through AddTerrainLoader and RemoveTerrainLoader. Both the
 * position lookup and WaitStreamingDone only look at the first loader in the list.
 * WaitStreamingDone reads that loader's loaded and loading node counts once when it is
 * constructed, then again on every keepWaiting poll.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Drasario.Terrain
{
    public class TerrainLoaderSingleton : TrueSingleton<TerrainLoaderSingleton>
    {
        private List<TerrainLoader> _terrainLoaders = new List<TerrainLoader>();

        public void AddTerrainLoader(TerrainLoader terrainLoader)
        {
            _terrainLoaders.Add(terrainLoader);
        }

        public void RemoveTerrainLoader(TerrainLoader terrainLoader)
        {
            _terrainLoaders.Remove(terrainLoader);
        }

        /// <summary>
        /// The position argument is not used: the first registered loader is returned, or null when
        /// none is registered.
        /// </summary>
        public TerrainLoader GetTerrainLoaderByPosition(Vector3 position)
        {
            if (_terrainLoaders.Count > 0)
                return _terrainLoaders[0];

            return null;
        }

        public class WaitStreamingDone : CustomYieldInstruction
        {
            const int NB_FRAME_TO_WAIT_IF_NOTHING_IS_LOADING = 30;
            int _waitFrameCounter;

            public override bool keepWaiting
            {
                get
                {
                    // With no loader registered there is nothing to wait for. Otherwise the
                    // counter goes down by one on every poll that gets past the zero-count check.
                    // Starting from 0, polls 1 to 99 keep waiting while fewer than 128 nodes are
                    // loaded. After that, only nodes that are still loading keep it waiting.
                    if (TerrainLoaderSingleton.Instance._terrainLoaders.Count > 0)
                    {
                        int nbNodesLoaded = TerrainLoaderSingleton.Instance._terrainLoaders[0].NbNodesLoaded;
                        int nbNodesLoading = TerrainLoaderSingleton.Instance._terrainLoaders[0].NbNodesLoading;
                        // At startup, the size of the quadtree may not be known yet.
                        if (nbNodesLoaded == 0 && nbNodesLoading == 0)
                        {
                            return true;
                        }
                        // Give the streaming time to start a frame when nothing seems to be cooking.
                        if (_waitFrameCounter-- > 0 && nbNodesLoading == 0)
                            return true;

                        return (_waitFrameCounter > -100 && nbNodesLoaded < 128) || nbNodesLoading > 0;
                    }

                    return false;
                }
            }

            public WaitStreamingDone()
            {
                // The 30-frame grace period is used only when streaming already looks idle with
                // nodes loaded; otherwise counting starts from zero.
                _waitFrameCounter = 0;

                if (TerrainLoaderSingleton.Instance._terrainLoaders.Count > 0)
                {
                    int nbNodesLoaded = TerrainLoaderSingleton.Instance._terrainLoaders[0].NbNodesLoaded;

                    if (TerrainLoaderSingleton.Instance._terrainLoaders[0].NbNodesLoading == 0 && nbNodesLoaded > 0)
                    {
                        _waitFrameCounter = NB_FRAME_TO_WAIT_IF_NOTHING_IS_LOADING;
                    }
                }
            }
        }
    }
}
