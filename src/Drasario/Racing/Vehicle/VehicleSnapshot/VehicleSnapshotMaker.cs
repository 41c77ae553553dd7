/*
 * Renders one vehicle actor into a PNG and loads it into a caller's texture. TakeSnapshot first
 * calls InitSnapshotParameters, which places the camera around the actor and then calls
 * ApplyGraphicsSettings. It renders at twice the requested size, downsamples, reads the pixels and
 * encodes a PNG, then calls TerminateSnapshotParameters to undo the graphics changes.
 * ApplyGraphicsSettings and RestoreGraphicsSettings share the saved-state fields (renderer masks,
 * modified materials, old probe texture, swapped shader), so each Apply must be followed by its
 * Restore on the same actor before another actor is processed. Awake records the camera's original
 * rendering layer mask so Restore can put it back.
 */
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.VehicleSnapshot.Helpers;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Vehicle.VehicleSnapshot
{
    [UseVisualElements]
    /// <summary>
    /// Needs to be in the DefaultSnapshotScene since it uses the tag Snapshots for the camera and for the root transform of the vehicle actor.
    /// The camera can only be moved relative to its parent by overriding position and rotation values for each car.
    /// </summary>
    public class VehicleSnapshotMaker : MonoBehaviour
    {
        /// <summary>
        /// A single bit (bit 30). While a snapshot renders it is written to the camera's rendering
        /// layer mask and to every mesh renderer under the actor; the previous values are restored
        /// afterwards.
        /// </summary>
        private static readonly uint _SnapshotLayerMask = 0b01000000_00000000_00000000_00000000;
        /// <summary>
        /// This keyword and the texture property below are changed together on the actor's
        /// materials in ApplyGraphicsSettings and reset together in RestoreGraphicsSettings.
        /// </summary>
        private static readonly string _DrasarioCustomReflectionProbeKeyword = "GCA_VEHICLE_USE_CUSTOM_PROBE";
        private static readonly int _CustomReflectionProbeId = Shader.PropertyToID("_GCAVehicleCustomIBL");

        [SerializeField] private SnapshotCameraSettings _cameraSettings = new SnapshotCameraSettings();
        [SerializeField] private UnityEngine.Camera _snapshotCamera;
        /// <summary>
        /// A shader swap applies only to the shared material of the first Renderer under the child
        /// node with this name, and only when that material's shader name equals _mulShaderName
        /// exactly.
        /// </summary>
        [SerializeField] private string _mulNodeName = "ShadowBundled";
        [SerializeField] private string _mulShaderName = "";
        [SerializeField] private string _mulReplacementShaderName = "";
        /// <summary>
        /// Original rendering layer mask of each actor mesh renderer. It is null when no graphics
        /// settings are applied, and RestoreGraphicsSettings uses that null to know there is
        /// nothing to undo.
        /// </summary>
        private Dictionary<Renderer, uint> _renderersLayerMask;
        /// <summary>
        /// Materials that already had the custom-probe keyword before ApplyGraphicsSettings.
        /// Restore enables the keyword on them again and gives them back _oldReflectionProbe.
        /// </summary>
        private List<Material> _modifiedMaterials;

        /// <summary>
        /// Texture taken from the first material found with the keyword already enabled. Every
        /// material in _modifiedMaterials gets this same texture back on restore.
        /// </summary>
        private Texture _oldReflectionProbe;
        private int _cameraLayerMask;
        /// <summary>
        /// Set only when the shader swap took place, holding the shared material and its original
        /// shader. A non-null _mulMaterial tells Restore to swap the shader back.
        /// </summary>
        private Material _mulMaterial;
        private Shader _mulShader;

        public SnapshotCameraSettings Settings => _cameraSettings;

        /// <summary>
        /// Caches the camera's mask before any snapshot overwrites it with _SnapshotLayerMask.
        /// </summary>
        private void Awake()
        {
            var cam = _snapshotCamera.GetComponent<DrasarioSRPCamera>();
            _cameraLayerMask = cam.RenderingLayerMask;
        }

        /// <summary>
        /// Returns true once the image has been rendered and loaded into the snapshot texture, even
        /// when saving to disk then fails, which is only logged. Returns false without rendering if
        /// the camera, the actor or the target texture is null. LoadImage replaces the target's
        /// pixels and size with the decoded PNG.
        /// </summary>
        public bool TakeSnapshot(VehicleSnapshotInfo snapshotInfo, ref Texture2D snapshot)
        {
            if (_snapshotCamera != null && snapshotInfo.VehicleActor != null && snapshot != null)
            {
                // If a required actor resource is missing, Init returns early without moving the
                // camera or changing graphics. The render still happens, and the later Restore
                // sees no saved state and does nothing.
                InitSnapshotParameters(snapshotInfo.VehicleActor);

                // Example: a Size of 512x256 renders into a 1024x512 target with a 24-bit depth
                // buffer. The Blit into the 512x256 target then shrinks it through bilinear
                // filtering.
                float superSamplingFactor = 2f;
                int snapshotWidth = (int)(snapshotInfo.Size.x * superSamplingFactor);
                int snapshotHeight = (int)(snapshotInfo.Size.y * superSamplingFactor);
                RenderTexture rt = RenderTexture.GetTemporary(snapshotWidth, snapshotHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                rt.filterMode = FilterMode.Bilinear;
                _snapshotCamera.targetTexture = rt;

                _snapshotCamera.RenderDontRestore();
                // Detaching the target here keeps the camera from pointing at a temporary texture
                // that is released a few lines below.
                _snapshotCamera.targetTexture = null;

                // The downsample target is exactly the requested size and has no depth buffer,
                // since it is only read back.
                RenderTexture downsample = RenderTexture.GetTemporary((int)snapshotInfo.Size.x, (int)snapshotInfo.Size.y, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                UnityEngine.Graphics.Blit(rt, downsample);
                RenderTexture.ReleaseTemporary(rt);

                // ReadPixels reads from RenderTexture.active, so the active texture is swapped to
                // the downsample and the previous one restored right after.
                RenderTexture saved = RenderTexture.active;
                RenderTexture.active = downsample;

                var tex = CreateSnapshotTexture(snapshotInfo.Size);
                tex.ReadPixels(new Rect(0, 0, (int)snapshotInfo.Size.x, (int)snapshotInfo.Size.y), 0, 0, true);
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(downsample);

                // The same PNG bytes feed both the caller's texture and the disk save. The
                // intermediate texture is destroyed at once because it is not needed after
                // encoding.
                byte[] snapshotData = tex.EncodeToPNG();
                UnityEngine.Object.DestroyImmediate(tex);

                snapshot.LoadImage(snapshotData);

                // Runs after readback and decoding, so the layer masks, keywords, probe textures
                // and shader are all back to normal before any save.
                TerminateSnapshotParameters(snapshotInfo.VehicleActor);

                if (snapshotInfo.SaveSnapshot)
                {
                    // Saving goes through the manager singleton's database using the file name
                    // from snapshotInfo. A failed save is only logged.
                    if (!BaseSceneSingleton<VehicleSnapshotManager, SingletonNotAutoCreatable>.Instance.SnapshotDatabase.SaveSnapshot(snapshotData, snapshotInfo.VehicleSaveData, snapshotInfo.Filename))
                    {
                        IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, $"Couldn't save Snapshot on disk. Please investigate", null);
                    }
                }

                return true;
            }
            else
            {
                // Each null input is checked separately, so several problems can be logged by one
                // call.
                if (_snapshotCamera == null)
                {
                    IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "No SnapshotCamera found ! Could not take snapshot of " + snapshotInfo.Filename, null);
                }

                if (snapshotInfo.VehicleActor == null)
                {
                    IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "No Vehicle Actor found ! Could not take snapshot of " + snapshotInfo.Filename, null);
                }

                if (snapshot == null)
                {
                    IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "The given snapshot texture was null ! Could not take snapshot of " + snapshotInfo.Filename, null);
                }
            }

            return false;
        }

        /// <summary>
        /// ARGB32 without mipmaps. Fractional sizes are truncated, so 512.7 becomes 512.
        /// </summary>
        public Texture2D CreateSnapshotTexture(Vector2 snapshotSize)
        {
            return new Texture2D((int)snapshotSize.x, (int)snapshotSize.y, TextureFormat.ARGB32, false);
        }

        private void InitSnapshotParameters(VehicleActor vehicleActor)
        {
            if (_snapshotCamera != null && vehicleActor != null)
            {
                vehicleActor.TryGetFirstModule(out VehicleActorResourcesModule resourcesModule);

                if (resourcesModule == null)
                {
                    IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "No VehicleActorResourcesModule was found", null);
                    return;
                }

                if (resourcesModule.HierarchyResourcesHandler == null)
                {
                    IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "No HierarchyResourcesHandler was found", null);
                    return;
                }

                if (resourcesModule.HierarchyResourcesHandler.HierarchyObject == null)
                {
                    IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "No HierarchyObject was found", null);
                    return;
                }

                var actorTransform = vehicleActor.transform;
                var cameraTransform = _snapshotCamera.transform;

                Vector3 overridePositionOffset = _cameraSettings.OffsetPosition;
                // A per-vehicle override, keyed by the vehicle description, replaces only the
                // position offset. Rotation always comes from the shared settings.
                if (_cameraSettings.TryGetVehicleOverride(vehicleActor.VehicleModel.VehicleDescription, out var snapshotCameraSettingsVehicleOverride))
                {
                    overridePositionOffset = snapshotCameraSettingsVehicleOverride.OverridePositionOffset;
                }

                // The offset is added in world axes and then the camera orbits the actor about
                // world up. Example: with actor yaw 90 and CarYRotation 30, the camera swings 120
                // degrees around the vertical through the actor, so the framing follows the
                // actor's heading.
                cameraTransform.position = actorTransform.position + overridePositionOffset;
                cameraTransform.localEulerAngles = _cameraSettings.OffsetRotation;
                cameraTransform.RotateAround(actorTransform.position, Vector3.up, actorTransform.eulerAngles.y + _cameraSettings.CarYRotation);

                ApplyGraphicsSettings(vehicleActor);
            }
        }

        private void TerminateSnapshotParameters(VehicleActor vehicleActor)
        {
            if (_snapshotCamera != null && vehicleActor != null)
            {
                RestoreGraphicsSettings(vehicleActor);
            }
        }

        private void ApplyGraphicsSettings(VehicleActor actor)
        {
            _snapshotCamera.GetComponent<DrasarioSRPCamera>().RenderingLayerMask = (int)(_SnapshotLayerMask);

            // Inactive children are included (true), so their masks are saved and restored as
            // well.
            var meshRenderers = actor.gameObject.GetComponentsInChildren<MeshRenderer>(true);
            _renderersLayerMask = new Dictionary<Renderer, uint>(meshRenderers.Length);
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                _renderersLayerMask.Add(meshRenderers[i], meshRenderers[i].renderingLayerMask);
                meshRenderers[i].renderingLayerMask = _SnapshotLayerMask;
            }

            var all_materials = GraphicsHelper.GetInstantiatedMaterials(actor.gameObject);
            _modifiedMaterials = new List<Material>(all_materials.Length);
            _oldReflectionProbe = null;

            // The probe is looked up under this maker's own hierarchy, not the actor's. If none is
            // found, material keywords and textures are left untouched.
            var probe = GetComponentInChildren<DrasarioReflectionProbe>();
            if (probe == null)
            {
                IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "No DrasarioReflectionProbe was found", null);
            }
            else
            {
                for (int i = 0; i < all_materials.Length; i++)
                {
                    // Materials that already had the keyword are recorded so Restore can turn it
                    // back on. The others get it enabled now. Both kinds receive the probe
                    // cubemap.
                    if (all_materials[i].IsKeywordEnabled(_DrasarioCustomReflectionProbeKeyword))
                    {
                        if (_oldReflectionProbe == null)
                        {
                            _oldReflectionProbe = all_materials[i].GetTexture(_CustomReflectionProbeId);
                        }
                        _modifiedMaterials.Add(all_materials[i]);
                    }
                    else
                    {
                        all_materials[i].EnableKeyword(_DrasarioCustomReflectionProbeKeyword);
                    }

                    all_materials[i].SetTexture(_CustomReflectionProbeId, probe.Cubemap);
                }
            }

            // Changing sharedMaterial.shader affects every renderer that uses that material, which
            // is why the original shader is kept and put back in Restore.
            var mulNode = actor.gameObject.transform.FindChildRecursively(_mulNodeName, false);
            if (mulNode != null)
            {
                var renderer = mulNode.GetComponentInChildren<Renderer>();
                if (renderer != null)
                {
                    var sharedMaterial = renderer.sharedMaterial;
                    if (sharedMaterial != null && sharedMaterial.shader.name == _mulShaderName)
                    {
                        _mulShader = sharedMaterial.shader;
                        _mulMaterial = sharedMaterial;
                        // fetch this shader (need to register it in settings for a build to include it)
                        // best to add it here rather than pick it up through preloaded assets for critical shaders we need to app access to
                        var mulReplacementShader = Shader.Find(_mulReplacementShaderName);
                        if (mulReplacementShader == null)
                        {
                            IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "Unable to find mul snapshot shader.", null);
                        }
                        sharedMaterial.shader = mulReplacementShader;
                    }
                }
            }
        }

        private void RestoreGraphicsSettings(VehicleActor actor)
        {
            // Must run after ApplyGraphicsSettings on the same actor; if it did not run, nothing
            // was changed and nothing is restored.
            if (_renderersLayerMask == null)
            {
                return;
            }
            // Puts back the mask Awake captured, undoing the _SnapshotLayerMask assignment.
            _snapshotCamera.GetComponent<DrasarioSRPCamera>().RenderingLayerMask = _cameraLayerMask;
            foreach (var kvp in _renderersLayerMask)
            {
                kvp.Key.renderingLayerMask = kvp.Value;
            }
            _renderersLayerMask.Clear();
            _renderersLayerMask = null;

            // Order matters here: the keyword is first disabled on all materials, then re-enabled
            // only on the recorded ones. Reversing these loops would strip it from materials that
            // had it before.
            var all_materials = GraphicsHelper.GetInstantiatedMaterials(actor.gameObject);
            for (int i = 0; i < all_materials.Length; i++)
            {
                all_materials[i].DisableKeyword(_DrasarioCustomReflectionProbeKeyword); // Assume Keyword wasn't enabled firstly : for a prefab previously instantiated for build purposes, the keyword being already activated, it won't be deactivated
            }

            foreach (var material in _modifiedMaterials)
            {
                material.EnableKeyword(_DrasarioCustomReflectionProbeKeyword);
                material.SetTexture(_CustomReflectionProbeId, _oldReflectionProbe);
            }
            _modifiedMaterials = null;

            // Null unless ApplyGraphicsSettings matched and swapped the shader.
            if(_mulMaterial != null)
            {
                _mulMaterial.shader = _mulShader;
                _mulMaterial = null;
            }
        }
    }
}
