/*
 * Keeps a pool of hidden GameObjects, each drawing one shared unit cube with its own material
 * instance, one per decal. AcquireMesh hands out the index of a free pool entry, UpdateMesh places
 * its cube from the decal's world-to-local matrix, and ReleaseMesh hides it. Update later destroys
 * objects that have stayed released long enough. Indices stay valid while held, because entries
 * are cleared in place and only trailing empty entries are removed. Create must run before
 * acquiring; Destroy frees every object, the root node and the cube.
 */
using System;
using UnityEngine;
using Drasario.Streaming;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using Drasario.Common;
using System.Collections.Generic;

namespace Drasario.Graphics
{
  public class      DecalRenderer
  {
    private static readonly string _RootGameObjectName = "DecalRenderers";
    private static readonly string _DecalGameObjectName = "decal";
    private static readonly Type[] _DecalComponents = new Type[] { typeof(MeshFilter), typeof(MeshRenderer) };
    /// <summary>
    /// Number of rendered frames an unused entry must wait before its GameObject and material are
    /// destroyed.
    /// </summary>
    private static readonly int    _ReleaseRendererUnusedFramesThreshold = 1000;

    private static class           Uniforms
    {
      public static readonly int   DecalIDProperty = Shader.PropertyToID("_DecalID");
    }

    public struct DecalMesh
    {
      public bool         used;
      public Transform    transform;
      public Renderer     renderer;
      public Material     material;
      public int          frameIndex;
    }

    public void     Create()
    {
      // One cube shared by every pool object; HideAndDontSave keeps it out of the hierarchy and
      // unsaved.
      _cubeMesh = GraphicsHelper.BuildCubeMesh(Vector3.zero, Vector3.one, true, true);
      _cubeMesh.hideFlags = HideFlags.HideAndDontSave;

      _meshes = new List<DecalMesh>();
    }

    public void     Destroy()
    {
      if (_meshes != null)
      {
        int    meshCount = _meshes.Count;

        for (int i = 0; i < meshCount; ++i)
          DestroyMesh(i);

        _meshes = null;
      }

      DestroyRootNode();

      if (Application.isPlaying)
        UnityEngine.Object.Destroy(_cubeMesh);
      else
        UnityEngine.Object.DestroyImmediate(_cubeMesh);
      _cubeMesh = null;
    }

    public int      AcquireMesh(int decalId, DecalQuality quality)
    {
      CreateRootNode();

      int     meshCount = _meshes.Count;
      int     meshId;

      // Reuses the first entry not in use, which may still own its GameObject; when none is free a
      // blank entry is appended and its index becomes meshCount.
      for (meshId = 0; meshId < meshCount; ++meshId)
        if (!(_meshes[meshId].used))
          break;

      if (meshId >= meshCount)
      {
        _meshes.Add(new DecalMesh());
        meshId = meshCount;
      }

      var    mesh = _meshes[meshId];

      // A blank or destroyed entry has no renderer and gets a new GameObject and material.
      if (mesh.renderer == null)
        mesh = CreateMesh(quality);

      mesh.used        = true;
      // Stamping the frame here and at release gives Update the time of last use.
      mesh.frameIndex  = DrasarioRenderPipeline.RenderedFrameIndex;

      mesh.material.SetInt(Uniforms.DecalIDProperty, decalId);

      _meshes[meshId] = mesh;

      return meshId;
    }

    public void     ReleaseMesh(int meshId)
    {
      if (meshId == -1)
        return;

      var     data = _meshes[meshId];

      data.used = false;
      // The GameObject is kept for reuse, only hidden.
      data.renderer.forceRenderingOff = true;
      data.frameIndex = DrasarioRenderPipeline.RenderedFrameIndex;

      _meshes[meshId] = data;
    }

    public Renderer GetRenderer(int meshId) => _meshes[meshId].renderer;
    public int      GetFrameIndex(int meshId) => _meshes[meshId].frameIndex;

    public void     Update()
    {
      if (_rootNode == null)
        return;

      var   currentFrameIndex = DrasarioRenderPipeline.RenderedFrameIndex;
      int   meshCount = _meshes.Count;

      // Example: an entry released at frame 500 is destroyed once the current frame exceeds 1500.
      for (int i = 0; i < meshCount; ++i)
        if (!(_meshes[i].used) && _meshes[i].frameIndex < (currentFrameIndex - _ReleaseRendererUnusedFramesThreshold))
          DestroyMesh(i);

      // Only trailing empty entries are removed, so the indices of earlier entries do not shift.
      for (int i = meshCount - 1; i >= 0; --i)
      {
        if (_meshes[i].used || _meshes[i].renderer != null)
          break;

        _meshes.RemoveAt(i);
      }

      if (_meshes.Count <= 0)
        DestroyRootNode();
    }

    public void     UpdateMesh(int meshId, Matrix4x4 worldToLocalMatrix, int renderQueue)
    {
      if (meshId > -1)
      {
        // The input maps world to decal space; its inverse carries the unit cube onto the decal
        // volume, and its position, rotation and scale are written as local values under the root
        // node.
        var     localToWorldMatrix = worldToLocalMatrix.inverse;

        _meshes[meshId].transform.localPosition = localToWorldMatrix.GetPosition();
        _meshes[meshId].transform.localRotation = localToWorldMatrix.GetRotation();
        _meshes[meshId].transform.localScale = localToWorldMatrix.GetScale();
        if (_meshes[meshId].material != null)
          _meshes[meshId].material.renderQueue = renderQueue;
      }
    }

    private void    CreateRootNode()
    {
      if (_rootNode == null)
      {
        var     gameObject = new GameObject(_RootGameObjectName) { hideFlags = HideFlags.HideAndDontSave };
        _rootNode = gameObject.transform;
        _rootNode.parent = GraphicsGameObjectContainer.Root;
      }
    }

    private void    DestroyRootNode()
    {
      if (_rootNode != null)
      {
        UnityEngine.Object.DestroyImmediate(_rootNode.gameObject);
        _rootNode = null;
      }
    }

    public DecalMesh     CreateMesh(DecalQuality quality)
    {
      // The new object starts with rendering forced off and is not marked used; AcquireMesh sets
      // the flag.
      var         go = new GameObject(_DecalGameObjectName, _DecalComponents) { hideFlags = HideFlags.HideAndDontSave };
      go.GetComponentNoAlloc<MeshFilter>().mesh = _cubeMesh;

      var         mesh = new DecalMesh();

      mesh.used = false;
      mesh.frameIndex = 0;
      mesh.transform = go.transform;
      mesh.transform.parent = _rootNode;
      // Without a shader the entry gets no material and an error is logged.
      if (quality == null || quality.DecalShader == null)
      {
        IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "You need to assign the shader in the quality");
        mesh.material = null;
      }
      else
      {
        mesh.material = new Material(quality.DecalShader) { hideFlags = HideFlags.HideAndDontSave };
      }

      Renderer    renderer = go.GetComponentNoAlloc<Renderer>();
      renderer.sharedMaterial = mesh.material;
      renderer.rayTracingMode = RayTracingMode.Off;
      renderer.forceRenderingOff = true;
      mesh.renderer = renderer;

      return mesh;
    }

    private void    DestroyMesh(int meshId)
    {
      DecalMesh     mesh = _meshes[meshId];

      if (mesh.material != null)
      {
        // Destroy is deferred in play mode; outside play mode Unity requires DestroyImmediate.
        if (Application.isPlaying)
          UnityEngine.Object.Destroy(mesh.material);
        else
          UnityEngine.Object.DestroyImmediate(mesh.material);
        mesh.material = null;
      }

      if (mesh.transform != null)
      {
        if (Application.isPlaying)
          UnityEngine.Object.Destroy(mesh.transform.gameObject);
        else
          UnityEngine.Object.DestroyImmediate(mesh.transform.gameObject);
        mesh.transform = null;
        mesh.renderer = null;
      }

      // The cleared entry is written back rather than removed, keeping later indices stable.
      _meshes[meshId] = mesh;
    }

    private Transform     _rootNode;
    private Mesh          _cubeMesh;
    private List<DecalMesh>     _meshes;
  }
}
