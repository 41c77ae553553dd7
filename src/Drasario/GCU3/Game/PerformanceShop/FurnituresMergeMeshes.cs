/*
 * Builds merged meshes for the shop's furniture, one group per grid chunk, and rebuilds a chunk
 * whenever a furniture in it is added or removed. InitializeMergeMeshes lets the base class size
 * the chunk grid, files each mergeable furniture into the chunk holding its main cell, and starts
 * a coroutine that merges the chunks one after another. After a chunk merges, its building ids
 * move into FurnituresMeshInfosList, which AddFurniture and RemoveFurniture read to find the
 * members to merge again. Merge states are kept per chunk, and SetMergeState keeps an id out of
 * the other chunks' tables. Until every chunk has merged once, _isInitialized stays false and add
 * and remove return at once.
 */
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class FurnituresMergeMeshes : PerformanceShopMergeMeshes
    {
        /// <summary>
        /// Indexed by CellToChunkNumber and holds _numberOfChunks entries once
        /// InitializeMergeMeshes has run.
        /// </summary>
        private List<FurnitureChunk> _furnitureChunks = new List<FurnitureChunk>();
        #region Public Methods
        #region InitializeMergeMeshes

        public override void InitializeMergeMeshes()
        {
            // Must run first, because it sets the chunk sizes and _numberOfChunks that the loop
            // below and CellToChunkNumber use.
            base.InitializeMergeMeshes();

            var currentFurnitures = PerformanceShopGameMode.Current.GetCurrentFurnitures();

            for (int i = 0; i < _numberOfChunks; i++)
            {
                _furnitureChunks.Add(new FurnitureChunk());
            }

            for (int i = 0; i < currentFurnitures.Count; i++)
            {
                BuildingFurniture furniture = currentFurnitures[i];
                // Only furniture that both can be merged and is flagged as merged joins the first
                // pass; the rest keep their own renderers and get no merge state here.
                if (!furniture.CanBeMerged() || !furniture.IsMerged)
                    continue;

                // The chunk comes from the main cell only, so a piece that spans a chunk edge
                // belongs to the chunk of that cell.
                var chunkNumber = CellToChunkNumber(furniture.ProfileMainCell.x, furniture.ProfileMainCell.z);
                var chunk = _furnitureChunks[chunkNumber];

                chunk.TemporaryMergeList.Add(furniture.Graphics);
                chunk.FurnitureToMergeList.Add(furniture);

                SetMergeState(chunk, (int)furniture.BuildingUId, MergeState.Merged);
            }

            // Merging runs as a coroutine, so this method returns before any mesh is merged.
            CoroutineManager.Start(MergeAllChucks());
        }

        private IEnumerator MergeAllChucks()
        {
            // Chunks are handled in index order, and MergeChunk also waits on the shared
            // operation, so one merge runs at a time; a chunk with nothing queued ends at once.
            for (int i = 0; i < _numberOfChunks; i++)
            {
                var chunk = _furnitureChunks[i];

                var coroutine = CoroutineManager.Start(MergeChunk(chunk));
                while (!coroutine.IsDone)
                {
                    yield return null;
                }

                RefreshFurnitureDataAfterMerge(chunk);
            }

            // Set only after every chunk has gone through, which opens AddFurniture and
            // RemoveFurniture.
            _isInitialized = true;
        }

        /// <summary>
        /// Moves the furniture that was just merged into FurnituresMeshInfosList, which later
        /// rebuilds use to find the chunk's members. The list holds building ids, which add and
        /// remove use to look members up.
        /// </summary>
        private void RefreshFurnitureDataAfterMerge(FurnitureChunk chunk)
        {
            var furnitureToMergeList = chunk.FurnitureToMergeList;
            var count = furnitureToMergeList.Count;
            for (int i = 0; i < count; i++)
            {
                var furniture = furnitureToMergeList[i];
                chunk.FurnituresMeshInfosList.Add((int)furniture.BuildingUId);
            }

            chunk.FurnitureToMergeList.Clear();
        }
        #endregion

        public override void Destroy()
        {
            for (int i = 0; i < _furnitureChunks.Count; i++)
            {
                DestroyMergedMeshes(_furnitureChunks[i]);
            }

            _furnitureChunks.DeleteList();

            base.Destroy();
        }

        public void AddFurniture(BuildingFurniture building)
        {
            if (!_isInitialized)
                return;

            var chunkNumber = CellToChunkNumber(building.ProfileMainCell.x, building.ProfileMainCell.z);
            // A cell whose chunk index lies past the built chunks is logged and the call dropped.
            if (chunkNumber >= _furnitureChunks.Count)
            {
                Logger.LogError($"{GetType().Name}", $"Adding a furniture to a non existing chunk : please fix this EMD ! This happens when going into the shop while a recreative job is finished.");
                return;
            }

            var chunk = _furnitureChunks[chunkNumber];

            // The chunk is rebuilt from scratch, so its current merged objects are destroyed
            // first.
            if (chunk.MergedMeshes.Count > 0)
            {
                DestroyMergedMeshes(chunk);
            }

            var currentFurnitures = PerformanceShopGameMode.Current.GetCurrentFurnitures();
            // Members are the ids recorded after the last merge plus the new building; an id that
            // is listed but no longer among the current furniture drops out. Example: ids {4, 9}
            // recorded and building 12 added gives members 4, 9 and 12.
            var mergingFurnitures = currentFurnitures.FindAll(f => chunk.FurnituresMeshInfosList.Contains((int)f.BuildingUId) || (f.BuildingUId == building.BuildingUId));
            var count = mergingFurnitures.Count;
            for (int i = 0; i < count; i++)
            {
                SetMergeState(chunk, (int)mergingFurnitures[i].BuildingUId, MergeState.Merged);
            }

            // The recorded ids are cleared here and written back by RefreshFurnitureDataAfterMerge
            // when the rebuild ends.
            chunk.ClearFurnituresMeshInfosList();
            chunk.TemporaryMergeList.Clear();
            chunk.FurnitureToMergeList.Clear();

            chunk.FurnitureToMergeList.AddRange(mergingFurnitures);

            CoroutineManager.Start(MergeChuckAndRefreshData(chunk));
        }

        #region MergeChuckAndRefreshData
        private IEnumerator MergeChuckAndRefreshData(FurnitureChunk chunk)
        {
            // An earlier merge of this chunk destroyed the Renderer components under each member's
            // Graphics, so every member reloads its graphics and the loop waits until its
            // CurrentLoadOperation is null before queuing them.
            int furnitureCount = chunk.FurnitureToMergeList.Count;
            for (int i = 0; i < furnitureCount; i++)
            {
                var furniture = chunk.FurnitureToMergeList[i];
                furniture.ReloadGraphics();
                while (furniture.CurrentLoadOperation != null)
                {
                    yield return null;
                }

                chunk.TemporaryMergeList.Add(furniture.Graphics);
            }
            // With an empty member list, as after removing the last furniture of a chunk,
            // MergeChunk ends at once and the refresh records no ids.
            var coroutine = CoroutineManager.Start(MergeChunk(chunk));
            while (!coroutine.IsDone)
            {
                yield return null;
            }
            RefreshFurnitureDataAfterMerge(chunk);
        }
        #endregion

        public void RemoveFurniture(BuildingFurniture building)
        {
            if (!_isInitialized)
                return;

            int chunkNumber = CellToChunkNumber(building.ProfileMainCell.x, building.ProfileMainCell.z);
            if (chunkNumber >= _furnitureChunks.Count)
            {
                Logger.LogError($"{GetType().Name}", $"Removing a furniture to a non existing chunk : please fix this EMD ! This happens when going into the shop while a recreative job is finished.");
                return;
            }

            var chunk = _furnitureChunks[chunkNumber];

            if (chunk.MergedMeshes.Count > 0)
            {
                DestroyMergedMeshes(chunk);
            }

            var currentFurnitures = PerformanceShopGameMode.Current.GetCurrentFurnitures();

            //get all furnitures to merge again
            var mergingFurnitures = currentFurnitures.FindAll(f => chunk.FurnituresMeshInfosList.Contains((int)f.BuildingUId) && f.BuildingUId != building.BuildingUId);

            // Example: recorded ids {4, 9, 12} with building 9 removed leaves members 4 and 12.
            var count = mergingFurnitures.Count;
            //Set the merge state of each merging furnitures
            for (int i = 0; i < count; i++)
            {
                SetMergeState(chunk, (int)mergingFurnitures[i].BuildingUId, MergeState.Merged);
            }

            //Process the furniture to unmerge
            SetMergeState(chunk, (int)building.BuildingUId, MergeState.Unmerged);

            chunk.ClearFurnituresMeshInfosList();
            chunk.TemporaryMergeList.Clear();
            // FurnitureToMergeList is refilled with the remaining members.
            chunk.FurnitureToMergeList.Clear();
            chunk.FurnitureToMergeList.AddRange(mergingFurnitures);

            CoroutineManager.Start(MergeChuckAndRefreshData(chunk));
        }

        public MergeState CheckMergeState(BuildingFurniture furniture)
        {
            return MergeState.Unknown;
        }

        /// <summary>
        /// Returns the state from the first chunk whose table holds the id, or Unknown when no
        /// chunk has recorded it.
        /// </summary>
        public MergeState CheckMergeState(int furnitureUID)
        {
            for (int i = 0; i < _furnitureChunks.Count; i++)
            {
                if (_furnitureChunks[i].FurnituresMergeState.ContainsKey(furnitureUID))
                {
                    return _furnitureChunks[i].FurnituresMergeState[furnitureUID];
                }
            }
            return MergeState.Unknown;
        }

        /// <summary>
        /// Removes the id from the first other chunk that holds it, then sets or adds it in the
        /// given chunk. Because it stops after one removal, the id stays in a single chunk only as
        /// long as every earlier write also came through here.
        /// </summary>
        private void SetMergeState(FurnitureChunk chunk, int furnitureUID, MergeState state)
        {
            //Should not have two chunk with this furniture UId. Remove the  UId from the other chunks
            for (int i = 0; i < _furnitureChunks.Count; i++)
            {

                if (_furnitureChunks[i] != chunk && _furnitureChunks[i].FurnituresMergeState.ContainsKey(furnitureUID))
                {
                    _furnitureChunks[i].FurnituresMergeState.Remove(furnitureUID);
                    break;
                }
            }

            // An existing entry is overwritten so Dictionary.Add never meets a duplicate key,
            // which would throw.
            if (chunk.FurnituresMergeState.ContainsKey(furnitureUID))
            {
                chunk.FurnituresMergeState[furnitureUID] = state;
                return;
            }

            chunk.FurnituresMergeState.Add(furnitureUID, state);
        }
        #endregion
    }
}
