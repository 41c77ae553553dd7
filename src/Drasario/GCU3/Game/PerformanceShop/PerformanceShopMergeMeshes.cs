/*
 * Splits the shop grid into equal rectangular chunks, maps a cell to its chunk index, and merges a
 * chunk's queued objects into combined meshes. Subclasses must call InitializeMergeMeshes first,
 * because every chunk calculation divides by the sizes it reads. One MergeMeshesOperation runs at
 * a time: MergeChunk waits until the shared _currentOperation is cleared by the previous merge's
 * Done handler. DestroyMergedMeshes undoes a chunk's merge, and Destroy aborts a merge still
 * running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class PerformanceShopMergeMeshes
    {
        private int _sizeChunkX;
        private int _sizeChunkZ;
        protected int _numberOfChunks;
        protected int _gridMaxSizeX;
        protected int _gridMaxSizeZ;

        protected MergeMeshesOperation _currentOperation;

        protected bool _isInitialized = false;

        #region Virtual_method
        public virtual void InitializeMergeMeshes()
        {
            var currentPSGameMode = PerformanceShopGameMode.Current;

            //Initialize the variables
            var performanceShopSettings = currentPSGameMode.ShopData.GridSettings.PerformanceShopSettings;
            _sizeChunkX = performanceShopSettings.ExtensionsSizeX;
            _sizeChunkZ = performanceShopSettings.ExtensionsSizeZ;

            _gridMaxSizeX = currentPSGameMode.Grid.XMax;
            _gridMaxSizeZ = currentPSGameMode.Grid.ZMax;

            // Example: a 40 by 40 grid with 10 by 10 chunks gives 1600 / 100 = 16 chunks. Integer
            // division truncates, so a grid that is not a multiple of the chunk size can have
            // cells whose index reaches past the last chunk.
            _numberOfChunks = (_gridMaxSizeX * _gridMaxSizeZ) / (_sizeChunkX * _sizeChunkZ);
        }

        public virtual void Destroy()
        {
            if (_currentOperation != null)
            {
                // Abort applies only to a running operation, but the reference is dropped either
                // way, which also releases any MergeChunk waiting on it.
                if (_currentOperation.IsRunning)
                {
                    _currentOperation.Abort();
                }

                _currentOperation = null;
            }
        }
        #endregion

        /// <summary>
        /// Converts a cell position into a 1 dimension array index
        /// </summary>
        /// <param name="x"></param>
        /// <param name="z"></param>
        /// <returns>Returns the 1 dimension array index</returns>
        protected int CellToChunkNumber(int x, int z)
        {
            // Chunks are numbered along z first, with chunkZNumber chunks per x strip. Example:
            // grid z size 40 and 10 by 10 chunks give chunkZNumber 4, and cell (25, 13) maps to
            // (25 / 10) * 4 + 13 / 10 = 2 * 4 + 1 = 9. Before InitializeMergeMeshes the sizes are
            // zero and this throws DivideByZeroException.
            var chunkZNumber = _gridMaxSizeZ / _sizeChunkZ;
            return (x / _sizeChunkX) * chunkZNumber + z / _sizeChunkZ;
        }

        /// <summary>
        /// Converts a cell position into a 1 dimension array index
        /// </summary>
        /// <param name="cell"></param>
        /// <returns>Returns the 1 dimension array index</returns>
        protected int CellToChunkNumber(GridCell cell)
        {
            return CellToChunkNumber(cell.x, cell.z);
        }
        /// <summary>
        /// Sorts the buildings given MeshFilters by material name
        /// </summary>
        /// <param name="meshFilters">Array of MeshFilters to sort</param>
        /// <returns>An array of sorted MeshFilters</returns>
        protected MeshFilter[] SortMeshFiltersByMaterialName(MeshFilter[] meshFilters)
        {
            // Array.Sort reorders the given array in place, so the returned array is the same
            // instance as the argument. Each filter needs a MeshRenderer with a shared material,
            // whose names are compared with string.Compare.
            MeshFilter[] sortedMeshFilters = meshFilters;
            Array.Sort(meshFilters, delegate (MeshFilter x, MeshFilter y)
            {
                return string.Compare(x.GetComponent<MeshRenderer>().sharedMaterial.name, y.GetComponent<MeshRenderer>().sharedMaterial.name);
            });

            return sortedMeshFilters;
        }

        /// <summary>
        /// Merges all the meshes of given chunk
        /// </summary>
        /// <param name="chunkToMerge"></param>
        protected IEnumerator MergeChunk(Chunk chunkToMerge)
        {
            // A chunk with nothing queued ends at once without touching _currentOperation.
            if (chunkToMerge.TemporaryMergeList.Count == 0)
                yield break;

            // Waits for another chunk's merge to finish; that merge's Done handler clears the
            // field.
            while (_currentOperation != null)
                yield return null;

            _currentOperation = new MergeMeshesOperation(PerformanceShopGameMode.Current.Grid.Transform.gameObject, chunkToMerge.TemporaryMergeList);

            _currentOperation.DestroyChildren = false;

            // The handler destroys the Renderer components under each queued object, so those
            // objects stop drawing beside the merged meshes while the objects themselves remain.
            _currentOperation.Done += (IAsyncOperation a) =>
            {
                //destroy the renderers of the merged objects
                for (int i = 0; i < chunkToMerge.TemporaryMergeList.Count; i++)
                {
                    var mergedRenderers = chunkToMerge.TemporaryMergeList[i].GetComponentsInChildren<Renderer>();
                    foreach (var renderer in mergedRenderers)
                    {
                        UnityEngine.Object.Destroy(renderer);
                    }
                }

                //Copy meshes infos
                var mergedMeshes = _currentOperation.MergedMeshes;
                var count = mergedMeshes.Count;
                for (int i = 0; i < count; i++)
                {
                    var go = mergedMeshes[i];
                    var meshFilter = go.GetComponent<MeshFilter>();
                    var mat = meshFilter.GetComponent<MeshRenderer>().sharedMaterial;
                    var mesh = meshFilter.mesh;

                    chunkToMerge.MergedMeshes.Add(new MergedMeshInfos(go, mesh, mat));
                }

                // Sorting by object name gives the chunk's merged list a name order that does not
                // depend on the order the operation produced.
                chunkToMerge.MergedMeshes.Sort((MergedMeshInfos x, MergedMeshInfos y) =>
                {
                    return string.Compare(x.GameObject.name, y.GameObject.name);
                });

                //Get children renderer
                var childrenCount = chunkToMerge.MergedMeshes.Count;
                Renderer[] renderers = new Renderer[childrenCount];

                for (int i = 0; i < childrenCount; i++)
                {
                    renderers[i] = chunkToMerge.MergedMeshes[i].GameObject.GetComponent<Renderer>();
                }


                // Clearing the queue and the shared field here lets the next waiting MergeChunk
                // call go ahead.
                chunkToMerge.TemporaryMergeList.Clear();
                _currentOperation = null;
            };

            // MergeChunk ends right after starting the operation; the handler above runs when the
            // operation reports Done.
            _currentOperation.Execute();
        }

        /// <summary>
        /// Destroys given chunk's merged meshes
        /// </summary>
        /// <param name="chunkToDestroy"></param>
        protected void DestroyMergedMeshes(Chunk chunkToDestroy)
        {
            var childCount = chunkToDestroy.MergedMeshes.Count;
            List<Renderer> children = new List<Renderer>();
            for (int j = 0; j < childCount; j++)
            {
                //If child is not null add it to the list of renderer
                if (chunkToDestroy.MergedMeshes[j].Equals(null) == false)
                {
                    children.Add(chunkToDestroy.MergedMeshes[j].GameObject.GetComponent<Renderer>());
                }
            }

            //destroy merged mesh parents
            for (int i = 0; i < childCount; i++)
            {
                // Unity destroys these objects at the end of the frame, not at once.
                UnityEngine.Object.Destroy(chunkToDestroy.MergedMeshes[i].GameObject);
            }

            chunkToDestroy.MergedMeshes.DeleteList();
        }
    }
}
