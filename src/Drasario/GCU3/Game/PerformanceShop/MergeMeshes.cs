using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Inputs;
using System;
using Drasario.Core.Audio;
using Drasario.Core.FileSystem;
using Drasario.Game.Actor;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// A chunk contains some number of merged meshes from the grid (the same material are grouped into one merged mesh)
    /// This class stores a grid position, and an array containing the merged meshes and informations about them.
    /// </summary>
    public class Chunk : IDeletable
    {
        /// <summary>
        /// Every merged meshes for this chunk in a List
        /// </summary>
        protected List<MergedMeshInfos> _mergedMeshes = new List<MergedMeshInfos>();

        /// <summary>
        /// Temporary list of the cells to merge (uppon placing a new floor or replacing one with another material). This list is clear
        /// for every merge, and contains only a list of GameObjects (not MeshFilter!) to merge.
        /// </summary>
        protected List<GameObject> _temporaryMergeList = new List<GameObject>();

        /// <summary>
        /// The setter replaces the whole list; Delete acts on whichever list is current.
        /// </summary>
        public List<MergedMeshInfos> MergedMeshes
        {
            get => _mergedMeshes;
            set => _mergedMeshes = value;
        }

        public List<GameObject> TemporaryMergeList
        {
            get => _temporaryMergeList;
            set => _temporaryMergeList = value;
        }

        /// <summary>
        /// From a specified material, will look in the chunk's merged meshes list for the index of the merged mesh containing the given material.
        /// </summary>
        /// <param name="material">The material to look for</param>
        /// <returns>The index of the merged mesh containing the given material, negative if there is nothing corresponding</returns>
        public int GetMergedMeshIndexByMaterial(Material material)
        {
            // Materials are matched by reference and the first match wins; -1 means this chunk has
            // no merged mesh for the material.
            int index = 0;
            foreach (var mergedMeshesInfos in MergedMeshes)
            {
                if (mergedMeshesInfos.Material == material)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
        
        /// <summary>
        /// Destroys the list of MergedMeshInfos, and clears the temporary merge list
        /// </summary>
        public virtual void Delete()
        {
            // The queued GameObjects belong to the grid cells, so the list is only cleared, never
            // destroyed.
            IDeletableHelper.DeleteList(_mergedMeshes);
            if (_temporaryMergeList != null)
            {
                _temporaryMergeList.Clear();
            }
        }
    }

    /// <summary>
    /// Floor chunk. Contains additional informations like a structure of material that contains every floor cells in the chunk.
    /// </summary>
    public class FloorChunk : Chunk
    {
        /// <summary>
        /// Floors cells contained in this structure. This value is a nested struct.
        /// with : array[element of floor mesh info]
        ///                   > Pair<UnityEngine.Material, List < Pair < GridCell, short > >>
        ///                                                > Pair<GridCell, short> like [1,3], 128 (short is for vertex count of the cell GameObject)
        /// </summary>
        private List<Pair<Material, List<Pair<GridCell, short>>>> _floorCells = new();

        /// <summary>
        /// Within each material, the order of the list matters: vertex counts are summed in list
        /// order to find where a cell's vertices start in the merged mesh.
        /// </summary>
        public List<Pair<Material, List<Pair<GridCell, short>>>> FloorCells
        {
            get => _floorCells;
        }

        /// <summary>
        /// arrayIndex is -1 whenever this returns false.
        /// </summary>
        public bool IsMaterialAlreadyRegistered(Material material, out int arrayIndex)
        {
            arrayIndex = GetIndexByMaterial(material);
            if (arrayIndex == -1)
            {
                return false;
            }
            return true;
        }

        public int GetIndexByMaterial(Material material)
        {
            int index = 0;
            foreach (var keyValue in FloorCells)
            {
                if (keyValue.First == material)
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>
        /// Callers pass a material already registered in this chunk.
        /// </summary>
        public List<Pair<GridCell, short>> GetFloorCellsByMaterial(Material material)
        {
            if (!IsMaterialAlreadyRegistered(material, out int index))
            {
                Debug.LogError("[FloorMergeMeshes] This shouln't happen. Like never.");
            }
            return _floorCells[index].Second;
        }
    }

    /// <summary>
    /// Merges the floor cells of the grid chunk by chunk, grouping the cells sharing the same material into one merged mesh.
    /// </summary>
    public class FloorMergeMeshes : PerformanceShopMergeMeshes
    {
        /// <summary>
        /// Array of floor chunks, that storea merged meshes informations.
        /// </summary>
        private List<FloorChunk> _floorChunks = new List<FloorChunk>();

        private StructureCatalog.StructureMaterial _wantedMaterial = null;
        private FloorDescription _floorDesc;

        /// <summary>
        /// Merges the different chunks one by one using FloorMergeMeshes.MergeChunk() and binding it to ChunkMergedClassic()
        /// For each chunk, checks if the cell is mergeable and adds it to the temporary merge for the right chunk to merge meshes efficiently.
        /// </summary>
        public override void InitializeMergeMeshes()
        {
            base.InitializeMergeMeshes();

            PerformanceShopGameMode PerfShopGM = PerformanceShopGameMode.Current;

            // Allocate array
            Renderer[] rends = new Renderer[ _gridMaxSizeX * _gridMaxSizeZ  ];
            
            FloorChunk chunk;
            int chunkId;
            // rendIndex counts only purchased cells with graphics; rends is sized for the whole
            // grid, so it can never run past the end.
            int rendIndex = 0;
            int floorCellIndex = 0;
            
            // Add chuncks
            for (int i = 0; i < _numberOfChunks; i++)
            {
                _floorChunks.Add(new FloorChunk());
            }

            // Add cells to chunks
            foreach ( List<GridCell> cellColumn in PerfShopGM.Grid.GridCells )
            {
                foreach (GridCell g in cellColumn)
                {
                    // Cells that are not purchased, or have no graphics, are kept out of both the
                    // material structure and the merge.
                    if (g.ProfilePurchased && g.Graphics != null)
                    {
                        chunkId = CellToChunkNumber(g);
                        chunk = _floorChunks[chunkId];
                        rends[rendIndex] = g.Graphics.GetComponent<Renderer>();
                        
                        // Check if we already got the same material registered in the structure
                        if (chunk.IsMaterialAlreadyRegistered(rends[rendIndex].sharedMaterial, out floorCellIndex))
                        {
                            // The recorded vertex count is what later locates this cell's vertex
                            // range inside the merged mesh.
                            chunk.FloorCells[floorCellIndex].Second.Add(new Pair<GridCell, short>(g, (short)g.Graphics.GetComponent<MeshFilter>().mesh.vertexCount));
                        }
                        else // We create a new entry in the structure
                        {
                            Pair<Material, List<Pair<GridCell, short>>>  materialTuple = new Pair<Material, List<Pair<GridCell, short>>>();
                            materialTuple.First = rends[rendIndex].sharedMaterial;
                            materialTuple.Second = new List<Pair<GridCell, short>>();
                            materialTuple.Second.Add(new Pair<GridCell, short>(g, (short)g.Graphics.GetComponent<MeshFilter>().mesh.vertexCount));
                            chunk.FloorCells.Add(materialTuple);
                        }
                        // Queued graphics are consumed by MergeChunk for this chunk.
                        chunk.TemporaryMergeList.Add(g.Graphics);
                        rendIndex++;
                    }
                }
            }

            // Start merge code
            for (int i = 0; i < _numberOfChunks; i++)
            {
                // Merges run as coroutines, so the merged meshes may not exist yet when this
                // method returns, even though _isInitialized is already set.
                CoroutineManager.Start(MergeChunk(_floorChunks[i]));
            }

            _isInitialized = true;
        }

        public override void Destroy()
        {
            // The chunk count is read once, before the loop.
            for (int iChunk = _floorChunks.Count, i = 0; i < iChunk; i++)
            {
                DestroyMergedMeshes(_floorChunks[i]);
            }

            _floorChunks.Clear();
            _wantedMaterial = null;
            _floorDesc = null;
            
            // The base class is torn down only after every chunk's merged meshes are destroyed.
            base.Destroy();
        }

        public void AddFloorExtension( BuildingExtension extension)
        {
            // Calls are ignored until the initial merge has been set up.
            if (!_isInitialized)
                return;

            GridCell mainCell = extension.ProfileMainCell;
            PerformanceShopGameMode PerfShopGM = PerformanceShopGameMode.Current;
            List<int> chunksToUpdate = new List<int>();

            FloorChunk chunk;
            int chunkId;
            int i, j;

            int cl = extension.ProfileBlueprint.SizeX;
            int cc = extension.ProfileBlueprint.SizeZ;
            Renderer[] rends = new Renderer[cl * cc];

            for (int l = 0; l < cl; l++)
            {
                for(int c = 0; c < cc; c++)
                {
                    // The footprint runs from the main cell over SizeX by SizeZ cells. For
                    // example, main cell (2,3) with size 2x2 covers (2,3), (2,4), (3,3) and (3,4),
                    // which can span more than one chunk.
                    i = mainCell.x + l;
                    j = mainCell.z + c;

                    chunkId = CellToChunkNumber(i, j);
                    chunk = _floorChunks[chunkId];
                    // Each chunk is recorded once, so it is re-merged only once however many of
                    // its cells the extension covers.
                    if (!chunksToUpdate.Contains(chunkId))
                    {
                        chunksToUpdate.Add(chunkId);
                    }

                    GridCell cellToAdd = PerfShopGM.Grid.GridCells[i][j];
                    rends[l * cc + c] = cellToAdd.Graphics.GetComponent<Renderer>();

                    int matchingMaterialIndex = -1;
                    if (chunk.IsMaterialAlreadyRegistered(rends[l * cc + c].sharedMaterial, out matchingMaterialIndex))
                    {
                        chunk.FloorCells[matchingMaterialIndex].Second.Add(new Pair<GridCell, short>(cellToAdd, (short)cellToAdd.Graphics.GetComponent<MeshFilter>().mesh.vertexCount));
                    }
                    else // We create a new entry in the structure
                    {
                        Pair<Material, List<Pair<GridCell, short>>> materialTuple = new Pair<Material, List<Pair<GridCell, short>>>();
                        materialTuple.First = rends[l * cc + c].sharedMaterial;
                        materialTuple.Second = new List<Pair<GridCell, short>>();
                        materialTuple.Second.Add(new Pair<GridCell, short>(cellToAdd, (short)cellToAdd.Graphics.GetComponent<MeshFilter>().mesh.vertexCount));
                        chunk.FloorCells.Add(materialTuple);
                    }
                    
                    chunk.TemporaryMergeList.Add(PerfShopGM.Grid.GridCells[i][j].Graphics);
                }
            }

            foreach (int id in chunksToUpdate)
            {
                chunk = _floorChunks[id];
                
                // The old merged meshes are removed before re-merging, so the chunk's cells are
                // not drawn twice.
                if (chunk.MergedMeshes.Count > 0)
                {
                    DestroyMergedMeshes(chunk);
                    chunk.TemporaryMergeList.Clear();
                    foreach (var materialCells in chunk.FloorCells)
                    {
                        foreach (var cellPair in materialCells.Second)
                        {
                            // The last merge destroyed the cells' renderers, so each cell re-applies
                            // its profile to get graphics that can be merged again.
                            cellPair.First.ApplyFromProfile(cellPair.First.Profile);
                            chunk.TemporaryMergeList.Add(cellPair.First.Graphics);
                        }
                    }
                }

                CoroutineManager.Start(MergeChunk(chunk));
            }
        }

        public void SetGraphicsToMergedCell(GridCell cell, FloorDescription floorDesc)
        {
            if (!_isInitialized)
                return;

            Vector3 cellPosition = cell.Transform.position;

            MeshFilter filter = null;
            FloorChunk chunk = _floorChunks[CellToChunkNumber(cell)];
            int mergedMeshesListInfosIndex = 0;

            // Find the the containing mesh in the chunk, based on the cell position.
            foreach (var mergedInstance in chunk.MergedMeshes)
            {
                GameObject go = mergedInstance.GameObject;
                MeshFilter mf = go.GetComponent<MeshFilter>();
                // The first merged mesh whose geometry contains the cell's position is taken as
                // the cell's mesh.
                if (mf.mesh.IsPositionInsideMesh(go.transform, cellPosition))
                {
                    filter = mf;
                    break;
                }

                // This index tracks the mesh's position in MergedMeshes, which the
                // different-material path needs.
                mergedMeshesListInfosIndex++;
            }

            if (filter == null || filter.mesh == null)
            {
                Debug.LogWarning("[FloorMergeMeshes] Can't find the merged mesh containing the cell you're trying to modify.");
                return;
            }
            
            Material alreadyMergedMaterial = filter.GetComponent< MeshRenderer>().sharedMaterial;
            
            _wantedMaterial = DatabaseManager.Instance.GetCatalog<StructureCatalog>().FindStructureMaterialByUID(floorDesc.MaterialKey);
            _floorDesc = floorDesc;

            // If the material key is unknown, or the material has no instance, the cell is left
            // unchanged.
            if (_wantedMaterial != null && _wantedMaterial.InstanciedMaterial != null)
            {
                // With the same material, only the UVs and colours are edited in place; a
                // different material forces a re-merge.
                if (_wantedMaterial.InstanciedMaterial == alreadyMergedMaterial)
                {
                    ChangeCellGraphicsOnSameMaterial(chunk, cell, filter);
                }
                else // Materials OR is differend OR simply doesnt exist
                {
                    ChangeCellGraphicsOnDifferentMaterials(chunk, cell, alreadyMergedMaterial, mergedMeshesListInfosIndex);
                }
            }
        }

        /// <summary>
        /// Changes the UVs of a cell, if it's already merged with a certain material.
        /// </summary>
        /// <param name="chunk">FloorChunk we're operating on</param>
        /// <param name="cell">Cell to have its UVs changed</param>
        /// <param name="mergedMeshContainingCell">Merged mesh containing our cell</param>
        private void ChangeCellGraphicsOnSameMaterial(FloorChunk chunk, GridCell cell, MeshFilter mergedMeshContainingCell)
        {
            int materialIndex;
            int uvIndexStart = 0;
            short cellVerticesCount = 0;
            short verticesCount = 0;

            // The cell's first vertex is the sum of the vertex counts of the cells listed before
            // it. For example, three earlier cells of 4 vertices each put its start at 12.
            materialIndex = chunk.GetIndexByMaterial(_wantedMaterial.InstanciedMaterial);

            if (materialIndex != -1)
            {
                foreach (var floorCell in chunk.FloorCells[materialIndex].Second)
                {
                    if (floorCell.First == cell)
                    {
                        cellVerticesCount = floorCell.Second;
                        break;
                    }
                    else
                    {
                        verticesCount += floorCell.Second;
                    }
                }
                uvIndexStart = verticesCount;

                ChangeCellUVs(mergedMeshContainingCell, cell, uvIndexStart, cellVerticesCount);
            }
        }

        /// <summary>
        /// Change the graphics of a cell when its material is different from the already merged material, or it's not merged yet.
        /// </summary>
        /// <param name="chunk">FloorChunk we're operating on</param>
        /// <param name="cell">Cell to be merged / have its material changed</param>
        /// <param name="matchingMergedMeshMaterial">Material of the merged mesh containing our cell</param>
        /// <param name="mergedMeshContainingCellIndex">Index of the merged mesh containing our cell (in the MergedMeshes list of the chunk)</param>
        private void ChangeCellGraphicsOnDifferentMaterials(FloorChunk chunk, GridCell cell, Material matchingMergedMeshMaterial, int mergedMeshContainingCellIndex)
        {
            List<int> indexesToCheck = new List<int>();
            MeshFilter meshFilter;
            Renderer[] meshRendererToDestroy;
            int[] mergedMeshIndexes;
            int secondaryMeshIndex;
            int i = 0;

            // secondaryMeshIndex stays -1 when the wanted material has no entry in this chunk yet.
            if (!chunk.IsMaterialAlreadyRegistered(_wantedMaterial.InstanciedMaterial, out secondaryMeshIndex))
            {
                // Our wanted material don't exist, we create an element in the structure containing our cells. We also need the list for the material to merge.
                indexesToCheck.Add(chunk.GetIndexByMaterial(matchingMergedMeshMaterial));
                mergedMeshIndexes = new int[] { mergedMeshContainingCellIndex };
            }
            else
            {
                // Our wanted material already exists, we just need to check the two lists.
                indexesToCheck.Add(chunk.GetIndexByMaterial(matchingMergedMeshMaterial));
                indexesToCheck.Add(secondaryMeshIndex);
                // When the wanted material already exists, both the old material's mesh and the
                // new one are rebuilt.
                mergedMeshIndexes = new int[] { mergedMeshContainingCellIndex, chunk.GetMergedMeshIndexByMaterial(_wantedMaterial.InstanciedMaterial) };
            }

            // We start by replacing the material of the cell we've extracted from the merged mesh grid.
            foreach (var structureMaterialCellsIndex in indexesToCheck)
            {
                foreach (var floorCell in chunk.FloorCells[structureMaterialCellsIndex].Second)
                {
                    // Every cell of the affected materials re-applies its profile before the
                    // re-merge.
                    floorCell.First.ApplyFromProfile(floorCell.First.Profile);
                }
            }
            
            // We find the mesh renderers we'll have to destroy for the chunk merged meshes list.
            meshRendererToDestroy = new Renderer[mergedMeshIndexes.Length];
            
            foreach (var i_id in mergedMeshIndexes)
            {
                meshRendererToDestroy[i] = chunk.MergedMeshes[i_id].GameObject.GetComponent<MeshRenderer>();
                i++;
            }

            // We destroy the MeshFilds we want to recreate by merging our grids.
            List<GameObject> mergedMeshesToRemove = new List<GameObject>();
            
            foreach (var index in mergedMeshIndexes)
            {
                mergedMeshesToRemove.Add(chunk.MergedMeshes[index].GameObject);
                UnityEngine.Object.Destroy(chunk.MergedMeshes[index].GameObject);
            }
            // Entries are removed by GameObject after all destroys have run, so the indexes used
            // in the loop above stay valid while it runs.
            chunk.MergedMeshes.RemoveAll(item => mergedMeshesToRemove.Contains(item.GameObject));

            // We check if the cell has to be moved from a material structure to the other
            MeshRenderer rendErase = cell.Graphics.GetComponent<MeshRenderer>();
            meshFilter = cell.Graphics.GetComponent<MeshFilter>();
            // The cell's own renderer switches to the new material before it is merged.
            rendErase.sharedMaterial = _wantedMaterial.InstanciedMaterial;

            // The cell leaves the old material's list.
            chunk.GetFloorCellsByMaterial(matchingMergedMeshMaterial).RemoveAll(item => item.First == cell);

            // Check if there is not any grid in the so we remove mesh to optimize space
            if (chunk.GetFloorCellsByMaterial(matchingMergedMeshMaterial).Count == 0)
            {
                // When the old material's list becomes empty, its entry is removed and every later
                // index shifts down by one, so indexesToCheck and secondaryMeshIndex are adjusted.
                // For example, removing index 1 turns index 2 into 1.
                int indexToRemove = chunk.GetIndexByMaterial(matchingMergedMeshMaterial);
                indexesToCheck.Remove(indexToRemove);
                for (i = 0; i < indexesToCheck.Count; i++)
                {
                    if (indexesToCheck[i] > indexToRemove)
                        indexesToCheck[i]--;
                }
                chunk.FloorCells.RemoveAll(item => item.First == matchingMergedMeshMaterial);

                if (indexToRemove < secondaryMeshIndex)
                    secondaryMeshIndex--;
            }

            // We edit the memory grid before regenerating our merged mesh, we add the cell with its new material.
            if (secondaryMeshIndex == -1)
            {
                // A new entry is appended for the wanted material; the cell is queued here
                // directly because this entry's index is not in indexesToCheck.
                Pair<Material, List<Pair<GridCell, short>>> materialTuple = new Pair<Material, List<Pair<GridCell, short>>>();
                materialTuple.First = _wantedMaterial.InstanciedMaterial;
                materialTuple.Second = new List<Pair<GridCell, short>>();
                materialTuple.Second.Add(new Pair<GridCell, short>(cell, (short)meshFilter.mesh.vertexCount));
                chunk.FloorCells.Add(materialTuple);
                chunk.TemporaryMergeList.Add(cell.Graphics);
            }
            else
            {
                chunk.FloorCells[secondaryMeshIndex].Second.Add(new Pair<GridCell, short>(cell, (short)meshFilter.mesh.vertexCount));
                // The list is kept in grid order (by x, then by z), which is the order vertex
                // offsets are summed in.
                chunk.FloorCells[secondaryMeshIndex].Second = FloorCellsInsertionSort(chunk.FloorCells[secondaryMeshIndex].Second);
            }

            // We change the uv indexes for the cell we've just merged
            ChangeCellUVs(meshFilter, cell, 0, meshFilter.mesh.vertexCount);

            // We add GameObjects from our structures to regenerate our merged mesh
            foreach (var index in indexesToCheck)
            {
                // All cells of the affected materials are queued again, so their merged meshes are
                // rebuilt in full.
                foreach (var cellPair in chunk.FloorCells[index].Second)
                {
                    chunk.TemporaryMergeList.Add(cellPair.First.Graphics);
                }
            }

            CoroutineManager.Start(MergeChunk(chunk));
        }

        /// <summary>
        /// Changes the UVs on cell level, uppon replacing a floor material.
        /// </summary>
        /// <param name="mergedMeshContainingCell">Mesh whose UVs and colors are changed</param>
        /// <param name="cellToChange">Cell whose floor is replaced</param>
        /// <param name="uvIndexStart">Index of the first vertex of the cell in the mesh</param>
        /// <param name="cellVerticesCount">Number of vertices of the cell</param>
        private void ChangeCellUVs(MeshFilter mergedMeshContainingCell, GridCell cellToChange, int uvIndexStart, int cellVerticesCount)
        {
            // mesh.uv returns a copy of the array, so the edited array has to be assigned back.
            Vector2[] newUVs = mergedMeshContainingCell.mesh.uv;

            // Each default UV is scaled by UVFactor, then offset. For example, (0.5, 1) with
            // factor 2 and offset (0.1, 0) gives (1.1, 2).
            for (int i = uvIndexStart; i < uvIndexStart + cellVerticesCount; i++)
            {
                newUVs[i].x = cellToChange.GraphicsDefaultUVs[i - uvIndexStart].x * _wantedMaterial.UVFactor + _floorDesc.UVOffset.x;
                newUVs[i].y = cellToChange.GraphicsDefaultUVs[i - uvIndexStart].y * _wantedMaterial.UVFactor + _floorDesc.UVOffset.y;
            }

            mergedMeshContainingCell.mesh.uv = newUVs;

           
            Color[] newColor = mergedMeshContainingCell.mesh.colors;
            
            for (int i = uvIndexStart; i < uvIndexStart + cellVerticesCount; i++)
            {
                // The vertex colour channels carry the floor's reflection and fresnel settings,
                // not a visible colour.
                newColor[i].r = _floorDesc.ReflectionRamp.x;
                newColor[i].g = _floorDesc.ReflectionRamp.y;
                newColor[i].b = _floorDesc.FresnelPow;
                newColor[i].a = _floorDesc.ReflectionBlur;
            }

            mergedMeshContainingCell.mesh.colors = newColor;
            
            // The description is stored on the cell as well as in the mesh.
            cellToChange.TemporaryFloorDesc = _floorDesc;
        }

        /// <summary>
        /// An insertion sort uppon placing a cell
        /// </summary>
        /// <param name="array">The floor cells to sort by grid coordinates</param>
        private List<Pair<GridCell, short>> FloorCellsInsertionSort(List<Pair<GridCell, short>> array)
        {
            Pair<GridCell, short> keyPair = new Pair<GridCell, short>();
            int i, j;

            // An in-place insertion sort; equal coordinates are never swapped, and the same list
            // instance is returned.
            for (i = 1; i < array.Count; i++)
            {
                keyPair = array[i];
                for (j = i; ((j > 0) && IsGridCoordinateSmaller(keyPair.First, array[j - 1].First)); j--)
                {
                    array[j] = array[j - 1];
                }

                array[j] = keyPair;
            }

            return array;
        }

        private bool IsGridCoordinateSmaller(GridCell cell1, GridCell cell2)
        {
            // Orders by x first, then by z; equal cells return false.
            if ((cell1.x == cell2.x && cell1.z < cell2.z) || cell1.x < cell2.x)
                return true;
            else
                return false;
        }
    }
}
