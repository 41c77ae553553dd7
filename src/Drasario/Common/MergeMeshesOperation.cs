/*
 * Groups the submeshes of many renderers by merge rules, then builds merged GameObjects under a
 * root object from those groups. AddMeshesToMerge turns each renderer under the given objects into
 * root-space MeshRendererData and passes it to AddMeshRenderer. AddMeshRenderer extracts each
 * submesh and adds it to the first compatible CombineGroup, or to a new one. Merge then either
 * combines all groups into one mesh with a submesh per group or gives each group its own object.
 * It destroys the source objects if asked and empties the group list. RootObject must be set
 * before AddMeshesToMerge and Merge, since both read its transform.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Profiling;
using UnityEngine;

namespace Drasario.Common
{
  public class MergeMeshesOperation<PoolContext> : IAsyncOperation where PoolContext : class
  {
    public List<GameObject> MergedMeshes
    {
      get => _mergedMeshes;
    }

    public GameObject RootObject
    {
      get => _rootObject;
      set => _rootObject = value;
    }

    public bool DestroyChildren
    {
      get => _destroyChildren;
      set => _destroyChildren = value;
    }

    public bool GenerateSubMeshes
    {
      get => _generateSubMeshes;
      set => _generateSubMeshes = value;
    }

    public bool IgnoreTangents
    {
      get => _ignoreTangents;
      set => _ignoreTangents = value;
    }

    public bool UploadMeshDataNoLongerReadable
    {
      get => _uploadMeshDataNoLongerReadable;
      set => _uploadMeshDataNoLongerReadable = value;
    }

    public bool GenerateName
    {
      get => _generateName;
      set => _generateName = value;
    }

    public bool AutoClearMaterialsNames
    {
      get => _autoClearMaterialsNames;
      set => _autoClearMaterialsNames = value;
    }

    public int MergeGroupCount
    {
      get => _mergeGroups.Count;
    }

    public bool UsePool
    {
      get => _usePool;
      set => _usePool = value;
    }

    public bool DontMergeLightmap
    {
      get => _dontMergeLightmap;
      set => _dontMergeLightmap = value;
    }

    public bool IgnoreShadowCastingMode
    {
      get => _ignoreShadowCastingMode;
      set => _ignoreShadowCastingMode = value;
    }

    public Transform RootBone
    {
      get => _rootBone;
    }

    public bool HasBones
    {
      get => _hasBones;
    }

    public List<CombineGroup> MergeGroups
    {
      get => _mergeGroups;
    }

    /// <summary>
    /// Source objects that Merge destroys; only Clear empties this list, Merge does not.
    /// </summary>
    private List<GameObject> _meshesToMerge = new List<GameObject>();
    /// <summary>
    /// Every object built by PostMergeMeshes is appended here and kept until Clear.
    /// </summary>
    private List<GameObject> _mergedMeshes = new List<GameObject>();
    private GameObject _rootObject;
    /// <summary>
    /// Each skinned renderer seen by AddMeshesToMerge overwrites this, so the last one wins.
    /// _hasBones, once set, stays true until the operation is discarded, since Clear does not reset
    /// it.
    /// </summary>
    private Transform _rootBone;
    private List<CombineGroup> _mergeGroups = new List<CombineGroup>();
    /// <summary>
    /// Reused one-element list, so MergeGroup can hand a single group to MergeMeshes.
    /// </summary>
    private List<CombineGroup> _subGroup = new List<CombineGroup>();
    private MeshCombineUtility _meshCombine = new MeshCombineUtility();
    private MeshData _mergedMeshData = new MeshData();
    private ISubmeshCombineDataExtractor _submeshCombineDataExtractor;
    private IMergeConfiguration _mergeConfiguration;
    private bool _destroyChildren = true;
    private bool _generateSubMeshes;
    private bool _hasBones;
    private bool _ignoreTangents;
    private bool _uploadMeshDataNoLongerReadable;
    private bool _generateName = true;
    private bool _usePool;
    private bool _autoClearMaterialsNames = true;
    private bool _dontMergeLightmap;
    private bool _ignoreShadowCastingMode;

    public MergeMeshesOperation() : this(null, null) { }

    public MergeMeshesOperation(ISubmeshCombineDataExtractor submeshCombineDataExtractor)
      : this(submeshCombineDataExtractor, null) { }

    public MergeMeshesOperation(IMergeConfiguration mergeConfiguration) : this(null, mergeConfiguration) { }

    /// <summary>
    /// Without arguments this falls back to SubmeshCombineDataExtractor and a new
    /// DefaultMergeConfiguration. That configuration takes the lightmap and shadow flags from the
    /// fields as they stand during construction.
    /// </summary>
    public MergeMeshesOperation(ISubmeshCombineDataExtractor submeshCombineDataExtractor, IMergeConfiguration mergeConfiguration)
    {
      if (submeshCombineDataExtractor == null)
      {
        _submeshCombineDataExtractor = new SubmeshCombineDataExtractor();
      }
      else
      {
        _submeshCombineDataExtractor = submeshCombineDataExtractor;
      }

      if (mergeConfiguration == null)
      {
        _mergeConfiguration = ScriptableObject.CreateInstance<DefaultMergeConfiguration>();
        (_mergeConfiguration as DefaultMergeConfiguration).MergeLightmap = !_dontMergeLightmap;
        (_mergeConfiguration as DefaultMergeConfiguration).IgnoreShadowCastingMode = _ignoreShadowCastingMode;
      }
      else
      {
        _mergeConfiguration = mergeConfiguration;
      }
    }

    /// <summary>
    /// Runs the whole merge synchronously inside the first step, then ends the enumeration.
    /// </summary>
    public override IEnumerator OnExecute()
    {
      Merge();
      yield break;
    }

    /// <summary>
    /// Empties queued sources, produced objects and groups; root object, root bone and bone flag
    /// are kept.
    /// </summary>
    public void Clear()
    {
      _meshesToMerge.Clear();
      _mergedMeshes.Clear();
      _mergeGroups.Clear();
    }

    /// <summary>
    /// This is async void. While MeshDataTask is pending, the call returns at the await, and the
    /// submeshes join MergeGroups only after the task completes. A Merge started before then misses
    /// them. With no task, the method finishes before returning.
    /// </summary>
    public async void AddMeshRenderer(MeshRendererData meshRenderer, Matrix4x4 transform)
    {
      if (meshRenderer.MeshDataTask != null)
      {
        meshRenderer.MeshData = await meshRenderer.MeshDataTask;
        meshRenderer.MeshDataTask = null;
      }
      var meshData = meshRenderer.MeshData;
      if (meshData == null)
      {
        meshData = new MeshData();
        meshData.transformTangents = false;
        meshData.FromMesh(meshRenderer.Mesh, _ignoreTangents);
      }

      var materials = meshRenderer.Materials;
      for (int i = 0; i < meshData.subMeshes.Length; i++)
      {
        CombineGroup mergeGroup = null;
        // A renderer with fewer materials than submeshes gets a null material for the extra
        // submeshes.
        var material = i < materials.Length ? materials[i] : null;
        var combine = CreateNewCombineData();
        // The caller's transform is applied after the renderer's own LocalToWorld; AddRenderer
        // passes identity because LocalToWorld is already root-relative.
        _submeshCombineDataExtractor.Extract(meshData, i, transform * meshRenderer.LocalToWorld,
          meshRenderer.LightmapTilingOffset, ref combine);

        // First fit: the earliest group accepted both by the configuration for this renderer and
        // by CanMerge for this submesh takes it.
        for (var j = 0; j < _mergeGroups.Count; j++)
        {
          var subMergeGroup = _mergeGroups[j];
          if (_mergeConfiguration.IsValidMergeGroup(subMergeGroup, meshRenderer))
          {
            if (subMergeGroup.CanMerge(combine, material, RootObject))
            {
              mergeGroup = subMergeGroup;
              break;
            }
          }
        }

        // A new group copies material, lightmap index, shadow mode and transfer data from the
        // renderer that opens it; MergeGroup later applies them to the merged renderer.
        if (mergeGroup == null)
        {
          mergeGroup = CreateNewCombineGroup();
          mergeGroup.Material = material;
          mergeGroup.LightmapIndex = meshRenderer.LightmapIndex;
          mergeGroup.ShadowCastingMode = meshRenderer.ShadowCastingMode;
          mergeGroup.DataToTransfer = meshRenderer.DataToTransfer;
          _mergeGroups.Add(mergeGroup);
        }

        mergeGroup.AddInstance(combine);
      }
    }

    public void AddMeshesToMerge(List<GameObject> meshesToMerge)
    {
      var renderers = new List<Renderer>();
      foreach (var mesh in meshesToMerge)
      {
        // Passing true includes renderers on inactive children.
        renderers.AddRange(mesh.GetComponentsInChildren<Renderer>(true));
      }

      foreach (var renderer in renderers)
      {
        var skinnedMeshRenderer = renderer as SkinnedMeshRenderer;
        if (skinnedMeshRenderer != null)
        {
          // Bones are set on the returned MeshData after AddRenderer has already grouped its
          // submeshes.
          var meshData = AddRenderer(renderer, skinnedMeshRenderer.sharedMesh);
          meshData.bones = skinnedMeshRenderer.bones;
          _rootBone = skinnedMeshRenderer.rootBone;
          _hasBones = true;
        }
        else
        {
          var meshFilter = renderer.GetComponent<MeshFilter>();
          // A renderer is skipped when it has no MeshFilter with a mesh, but its object is still
          // queued for destruction.
          if (meshFilter == null || meshFilter.sharedMesh == null)
          {
            Logger.LogWarning("TrackCommon.MergeMeshOperation", "Mesh filter isn't set properly for " + renderer.name);
            continue;
          }

          AddRenderer(renderer, meshFilter.sharedMesh);
        }
      }
      _meshesToMerge.AddRange(meshesToMerge);
    }

    /// <summary>
    /// Merges one group into its own object and copies the group's material, lightmap index, shadow
    /// mode and transfer data onto the new renderer.
    /// </summary>
    public Renderer MergeGroup(int groupIndex)
    {
      _subGroup.Clear();
      _subGroup.Add(_mergeGroups[groupIndex]);
      var material = _mergeGroups[groupIndex].Material;

      var renderer = MergeMeshes(_subGroup, material);
      renderer.sharedMaterial = material;
      renderer.lightmapIndex = _mergeGroups[groupIndex].LightmapIndex;
      renderer.shadowCastingMode = _mergeGroups[groupIndex].ShadowCastingMode;
      if (_mergeGroups[groupIndex].DataToTransfer != null)
      {
        _mergeGroups[groupIndex].DataToTransfer.ToRenderer(renderer);
      }

      return renderer;
    }

    public void Merge()
    {
      using var _ = new ProfilerMarker("MergeMeshesOperation.Merge").Auto();

      // A single object gets one material per group, in group order. Lightmap index, shadow mode
      // and transfer data are not applied on this path.
      if (_generateSubMeshes)
      {
        var renderer = MergeMeshes(_mergeGroups, null);
        var materials = new Material[_mergeGroups.Count];
        for (var i = 0; i < _mergeGroups.Count; i++)
        {
          materials[i] = _mergeGroups[i].Material;
        }

        renderer.sharedMaterials = materials;
      }
      else
      {
        for (var i = 0; i < _mergeGroups.Count; i++)
        {
          MergeGroup(i);
        }
      }

      if (_destroyChildren)
      {
        foreach (var meshToMerge in _meshesToMerge)
        {
          // In the editor objects are destroyed immediately; at runtime Destroy defers removal to
          // the end of the frame.
          if (Application.isEditor)
          {
            Object.DestroyImmediate(meshToMerge);
          }
          else
          {
            Object.Destroy(meshToMerge);
          }
        }
      }

      // Groups are dropped after every merge, so renderers must be added again before another
      // Merge.
      _mergeGroups.Clear();

      if (_autoClearMaterialsNames)
      {
        MaterialsNames.Clear();
      }
    }

    /// <summary>
    /// Factory hooks for subclasses. ComputeMergeName overwrites this default object name in
    /// PostMergeMeshes.
    /// </summary>
    protected virtual GameObject CreateNewGameObject(Material material)
    {
      return new GameObject("MergedMesh");
    }

    protected internal virtual Mesh CreateNewMesh()
    {
      return new Mesh();
    }

    protected virtual MeshCombineData CreateNewCombineData()
    {
      return new MeshCombineData();
    }

    protected virtual CombineGroup CreateNewCombineGroup()
    {
      return new CombineGroup();
    }

    private MeshData AddRenderer(Renderer renderer, Mesh mesh)
    {
      var meshData = new MeshData();
      meshData.transformTangents = false;
      meshData.FromMesh(mesh, _ignoreTangents);
      var renderData = new MeshRendererData();
      // Expresses the renderer in the root's local space. PostMergeMeshes parents the result to
      // the root with an identity local transform, so merged vertices land where the sources were.
      renderData.LocalToWorld = _rootObject.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
      renderData.MeshData = meshData;
      renderData.Materials = renderer.sharedMaterials;
      renderData.LightmapTilingOffset = renderer.lightmapScaleOffset;
      renderData.LightmapIndex = renderer.lightmapIndex;
      renderData.ShadowCastingMode = renderer.shadowCastingMode;
      renderData.DataToTransfer = _mergeConfiguration.GetDataToTransfer(renderer);

      AddMeshRenderer(renderData, Matrix4x4.identity);

      return meshData;
    }

    /// <summary>
    /// Example: a "Rock" material on the default object gives "MergedMesh Rock". A null material
    /// gives "MergedMesh". With GenerateName off, the name becomes empty.
    /// </summary>
    private string ComputeMergeName(GameObject gameObject, Material material)
    {
      if (!_generateName)
      {
        return string.Empty;
      }

      if (material != null)
      {
        return gameObject.name + " " + material.name;
      }

      return gameObject.name;
    }

    private Renderer MergeMeshes(List<CombineGroup> subGroup, Material material)
    {
      var mergedMeshData = new MeshData();

      PreMergeMeshes(mergedMeshData, _meshCombine, subGroup);

      var mesh = CreateNewMesh();
      mergedMeshData.ToMesh(mesh);

      var renderer = PostMergeMeshes(mesh, mergedMeshData, material);
      return renderer;
    }

    private void PreMergeMeshes(MeshData meshData, MeshCombineUtility meshCombine, List<CombineGroup> subGroup)
    {
      // The shared combiner is reconfigured from the operation's current flags on every
      // synchronous merge.
      meshCombine.RootBone = _rootBone;
      meshCombine.HasBones = _hasBones;
      meshCombine.IgnoreTangents = _ignoreTangents;
      meshCombine.UsePool = _usePool;
      meshData.transformTangents = false;
      meshCombine.Combine<PoolContext>(meshData, subGroup);
    }

    /// <summary>
    /// Parents the new object to the root with identity position, rotation and scale, records it in
    /// MergedMeshes and gives object and mesh the same name.
    /// </summary>
    internal Renderer PostMergeMeshes(Mesh mergedMesh, MeshData meshData, Material material)
    {
      var gameObject = CreateNewGameObject(material);
      var mergedName = ComputeMergeName(gameObject, material);
      gameObject.name = mergedName;
      gameObject.transform.parent = _rootObject.transform;
      gameObject.transform.localPosition = Vector3.zero;
      gameObject.transform.localScale = Vector3.one;
      gameObject.transform.localRotation = Quaternion.identity;
      _mergedMeshes.Add(gameObject);

      mergedMesh.name = mergedName;
      if (_uploadMeshDataNoLongerReadable)
      {
        // Passing true releases the CPU copy, so scripts can no longer read the mesh.
        mergedMesh.UploadMeshData(true);
      }

      // Once any skinned renderer was added, every merged output uses a SkinnedMeshRenderer with
      // meshData's bones. Otherwise an existing or new MeshFilter and MeshRenderer are used.
      if (_hasBones)
      {
        var skinnedMeshRenderer = gameObject.GetComponent<SkinnedMeshRenderer>();
        if (skinnedMeshRenderer == null)
        {
          skinnedMeshRenderer = gameObject.AddComponent<SkinnedMeshRenderer>();
        }

        skinnedMeshRenderer.sharedMesh = mergedMesh;
        skinnedMeshRenderer.bones = meshData.bones;
        return skinnedMeshRenderer;
      }
      else
      {
        var meshFilter = gameObject.GetComponentNoAlloc<MeshFilter>();
        if (meshFilter == null)
        {
          meshFilter = gameObject.AddComponent<MeshFilter>();
        }

        var meshRenderer = gameObject.GetComponentNoAlloc<MeshRenderer>();
        if (meshRenderer == null)
        {
          meshRenderer = gameObject.AddComponent<MeshRenderer>();
        }
        meshFilter.mesh = mergedMesh;

        return meshRenderer;
      }
    }
  }
}
