using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// A chunk that adds furniture bookkeeping to the merged-mesh data of Chunk.
    /// </summary>
    public class FurnitureChunk : Chunk
    {
        /// <summary>
        /// List containing elements from the "FurnituresList" array PerformanceShopMergeMeshes base class
        /// Used for initialization
        /// </summary>
        private List<int> _furnituresInChunkList = new List<int>();

        private Dictionary<int, MergeState> _furnituresMergeState = new Dictionary<int, MergeState>();

        // During the cell update, we want to cache the furniture to destroy, and then finish the merge to destroy them
        private List<BuildingFurniture> _furnitureToMergeList = new List<BuildingFurniture>();

        /// <summary>
        /// List containing elements from the "FurnituresList" array in PerformanceShopMergeMeshes base class
        /// Used for initialization
        /// </summary>
        public List<int> FurnituresMeshInfosList
        {
            get => _furnituresInChunkList;
        }

        // During the cell update, we want to cache the furniture to destroy, and then finish the merge to destroy them
        public List<BuildingFurniture> FurnitureToMergeList
        {
            get => _furnitureToMergeList;
        }

        public Dictionary<int, MergeState> FurnituresMergeState
        {
            get => _furnituresMergeState;
        }


        /// <summary>
        /// Only the index list is cleared; the merge states and the furniture-to-merge list are
        /// left as they are.
        /// </summary>
        public void ClearFurnituresMeshInfosList()
        {
            _furnituresInChunkList.Clear();
        }
    }

}
