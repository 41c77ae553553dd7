/*
 * Runs the combining step of a MergeMeshesOperation on worker threads, with one pooled Item per
 * merge group. Merge prepares each Item with PreCombine and queues CombineGroups on the thread
 * pool. Update, called repeatedly, finishes done items with PostCombine and a new Mesh. Once none
 * are pending, it hands them to the MeshUploader. The uploader's event builds the object through
 * the operation's PostMergeMeshes and returns the Item to the pool.
 */
using System.Collections.Generic;
using System.Threading;

using Drasario.Multithreading;

using Unity.Profiling;
using UnityEngine;
using ThreadPool = Drasario.Multithreading.ThreadPool;

namespace Drasario.Common
{
  public class MultithreadMerger<PoolContext> where PoolContext : class
  {
    /// <summary>
    /// Work unit shared by the queuing code, a worker thread and the upload callback. Reset keeps
    /// its list, combiner and MeshData for reuse.
    /// </summary>
    public class Item : IResetable
    {
      public Material Material;
      public MergeMeshesOperation<PoolContext> Operation;
      public List<CombineGroup> Group;
      public MeshCombineUtility MeshCombine;
      public MeshData MeshData;
      public Mesh Mesh;
      /// <summary>
      /// Set by the worker after CombineGroups and polled by Update.
      /// </summary>
      public bool Done;

      public Item()
      {
        Group = new List<CombineGroup>(64);
        MeshCombine = new MeshCombineUtility();
        MeshData = new MeshData();
      }

      void IResetable.Reset()
      {
        Material = null;
        Operation = null;
        Group.Clear();
        MeshData.Reset();
        Done = false;
      }
    }

    private ObjectPool<Item> _itemPool;
    private List<Item> _pendingItems;
    private List<Item> _mergedItems;
    /// <summary>
    /// Cached delegate, so every queued item reuses one WaitCallback.
    /// </summary>
    private WaitCallback _task;
    private MeshUploader _meshUploader;

    public MultithreadMerger(int initialCapacity = 64)
    {
      _itemPool = new ObjectPool<Item>(initialCapacity);
      _pendingItems = new List<Item>(initialCapacity);
      _mergedItems = new List<Item>(initialCapacity);
      _task = MergeTask;
      _meshUploader = new MeshUploader();
      _meshUploader.MeshUploadedEvent += FinalizeUpload;
      ThreadPool.TryInitInstance();
    }

    public void Start()
    {
      _meshUploader.Start();
    }

    public void Stop()
    {
      _meshUploader.Stop();
    }

    public bool Update()
    {
      // Uploads start only after every pending item is finalized and the uploader is idle. Update
      // returns false only when nothing is pending, merged or uploading.
      if (_pendingItems.Count == 0)
      {
        if (_meshUploader.HasPendingMeshes)
        {
          return true;
        }

        if (_mergedItems.Count > 0)
        {
          for (var i = 0; i < _mergedItems.Count; i++)
          {
            var item = _mergedItems[i];
            _meshUploader.AddMesh(item.Mesh, item.MeshData, item);
          }

          _mergedItems.Clear();
          return true;
        }

        return false;
      }

      using (new ProfilerMarker(GetType().Name + ".Update").Auto())
      {
        for (var i = 0; i < _pendingItems.Count; i++)
        {
          var item = _pendingItems[i];
          if (item.Done)
          {
            FinalizeMerge(item);
            _pendingItems.RemoveAt(i);
            _mergedItems.Add(item);
            // Stepping back after RemoveAt keeps the next item from being skipped.
            i--;
          }
        }
      }

      return true;
    }

    public void Merge(MergeMeshesOperation<PoolContext> operation)
    {
      if (_pendingItems.Count > 0)
      {
        // This only logs: new items are still added, and firstNewItem stops earlier pending items
        // from being queued twice.
        Debug.LogError("Merging is not finished");
      }

      var firstNewItem = _pendingItems.Count;
      for (var i = 0; i < operation.MergeGroups.Count; i++)
      {
        var item = _itemPool.New();
        _pendingItems.Add(item);
        item.Operation = operation;
        item.Material = operation.MergeGroups[i].Material;
        var group = item.Group;
        group.Add(operation.MergeGroups[i]);

        var meshCombine = item.MeshCombine;
        meshCombine.RootBone = operation.RootBone;
        meshCombine.HasBones = operation.HasBones;
        meshCombine.IgnoreTangents = operation.IgnoreTangents;
        meshCombine.UsePool = operation.UsePool;
        var meshData = item.MeshData;
        meshData.transformTangents = false;
        // PreCombine runs on the calling thread for every group before any item is queued.
        meshCombine.PreCombine<PoolContext>(meshData, group);
      }

      for (var i = firstNewItem; i < _pendingItems.Count; i++)
      {
        ThreadPool.QueueUserWorkItem(_task, _pendingItems[i]);
      }
    }

    private static void MergeTask(object state)
    {
      var item = state as Item;
      item.MeshCombine.CombineGroups(item.MeshData, item.Group);
      item.Done = true;
    }

    private void FinalizeMerge(Item item)
    {
      // PostCombine and mesh creation run on the thread calling Update, not on a worker.
      item.MeshCombine.PostCombine<PoolContext>(item.MeshData, item.Group);
      item.Mesh = item.Operation.CreateNewMesh();
    }

    private void FinalizeUpload(Mesh mesh, MeshData meshData, object itemObject)
    {
      var item = itemObject as Item;
      var renderer = item.Operation.PostMergeMeshes(item.Mesh, item.MeshData, item.Material);
      renderer.sharedMaterial = item.Material;

      // Storing resets the item and clears Material and Operation, so it must come after they are
      // used.
      _itemPool.Store(item);
    }
  }
}
