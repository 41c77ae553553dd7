/*
 * Renders a vehicle's rear-view mirrors into one shared render texture and hands it to the mirror
 * materials. Renderers under this object are scanned once for materials using the mirror shader,
 * and each renderer's rendering layer mask is set during that scan. AttachCameras then finds the
 * mirror hotspots, packs their pixel sizes into the texture, creates or updates the reflection
 * cameras, and pushes the texture and an aspect vector to the materials. OnQualityChanged chooses
 * between attaching and detaching, and it reruns on quality events, game-mode changes and race
 * start, placement, finish and restart. Cameras render only while the interior hotspot is active,
 * and LateUpdate culls them against the player camera and re-aims per-mirror cameras.
 */
using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.Game.Camera;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Unity.Mathematics;
using UnityEngine;

using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Drasario.GCU3;
using Drasario.GCU3.Graphics;
using Drasario.Graphics.Quality;

using QualityLevelEnum = Drasario.GCU3.Graphics.VehicleMirrorsQuality.QualityLevelEnum;

namespace Drasario.Graphics
{
    [ExecuteInEditMode]
    public sealed class VehicleMirrorsController : MonoBehaviour
    {
        /// <summary>
        /// Sizes the rect and visibility arrays, one slot per CameraIndex value.
        /// </summary>
        private const int MirrorCount = 3;
        /// <summary>
        /// Floor for the per-mirror camera distance, so a mirror rect of zero height still gives a
        /// positive distance instead of zero.
        /// </summary>
        private const float MinMirrorCameraDistance = 0.001f;

        /// <summary>
        /// Slot order shared by _mirrorRects, _mirrorVisible and the per-mirror cameras.
        /// AttachCameras puts the middle rect at 0, left at 1 and right at 2, and global mode only
        /// toggles slot 0 in UpdateMirrorVisibility.
        /// </summary>
        public enum CameraIndex : int
        {
            GlobalMiddle = 0,
            Left = 1,
            Right = 2,
        }

        /// <summary>
        /// Result of ComputeMirrorPacking: the render target size in pixels, plus each mirror's
        /// width and height as fractions of that target, for camera viewports and the shader aspect
        /// vector.
        /// </summary>
        private struct MirrorPacking
        {
            public int TextureWidth;
            public int TextureHeight;
            public float SideWidthNorm;
            public float MiddleWidthNorm;
            public float SideHeightNorm;
            public float MiddleHeightNorm;
        }

        /// <summary>
        /// Child transform that the global-mode cameras are parented to. The other three names
        /// locate the VehicleMirrorsRect components for the middle, left and right mirrors.
        /// </summary>
        private static readonly string HotspotGlobalMirrorName  = "H_Mirrors_MirrorG";
        private static readonly string HotspotLeftMirrorName    = "H_Mirrors_MirrorL";
        private static readonly string HotspotMiddleMirrorName  = "H_Mirrors_MirrorM";
        private static readonly string HotspotRightMirrorName   = "H_Mirrors_MirrorR";

        // DRASARIO_MIRRORS_ENABLED = mirrors ON, keyword off = mirrors OFF
        private static class KeywordsName
        {
            public static readonly string MirrorsEnabled = "DRASARIO_MIRRORS_ENABLED";
        }

        public static class Uniforms
        {
            /// <summary>
            /// Property IDs are resolved once at type initialisation, so the per-material
            /// SetTexture and SetVector calls skip string lookups.
            /// </summary>
            public static int MirrorsTexProperty   = Shader.PropertyToID("_MirrorsTex");
            public static int AspectRatioProperty  = Shader.PropertyToID("_AspectRatio");
        }

        /// <summary>
        /// Filled in Start, and used only to subscribe to and unsubscribe from
        /// CreationCompletedEvent.
        /// </summary>
        private VehicleActor _vehicleActor;
        private VehicleMirrorsQuality _mirrorQuality;

        //  Optims 
        [SerializeField]
        private UnityEngine.RenderingLayerMask _renderingLayerMask;
        /// <summary>
        /// Bits OR'ed into the mask of renderers that carry a mirror-shader material. Per-mirror
        /// cameras pass the complement of this mask to their DrasarioSRPCamera.
        /// </summary>
        [SerializeField]
        private UnityEngine.RenderingLayerMask _glassRenderingLayerMask;

        /// <summary>
        /// Compared by exact string equality against each material's shader name in IsMirrorShader.
        /// </summary>
        [SerializeField]
        private string _mirrorShaderName = "Drasario/GCU3/3D/Vehicle/VehicleMirrors";
        /// <summary>
        /// Degrees by which the left and right per-mirror cameras turn away from straight back. At
        /// 5 the sideways component is sin 5° ≈ 0.087 and the backward one cos 5° ≈ 0.996.
        /// </summary>
        [SerializeField]
        private float _sideMirrorOutwardAngle = 5f;
        /// <summary>
        /// Added to the camera-to-mirror distance to get the near clip plane, so geometry up to
        /// this far past the mirror plane is also clipped.
        /// </summary>
        [SerializeField]
        private float _mirrorNearPlaneOffset = 0.05f;
        /// <summary>
        /// Reused for the player camera's six frustum planes each frame, so culling allocates
        /// nothing.
        /// </summary>
        private readonly Plane[] _cullingPlanes = new Plane[6];
        private readonly VehicleMirrorsRect[] _mirrorRects = new VehicleMirrorsRect[MirrorCount];
        /// <summary>
        /// Per-slot result of the last frustum test, read in per-mirror mode to enable or disable
        /// each camera.
        /// </summary>
        private readonly bool[] _mirrorVisible = new bool[MirrorCount];

        /// <summary>
        /// Null means "not scanned yet": FillMirrorsMaterialsAndRenderingLayers only rescans when
        /// this is null, so OnCreationCompleted and OnDisable null it to force a fresh scan.
        /// </summary>
        private Material[] _mirrorMaterials;
        private Camera[] _mirrorCameras;
        private DrasarioSRPCamera[] _mirrorSRPCameras;
        private GameObject[] _mirrorCameraObjects;
        private RenderTexture _mirrorsTarget;
        /// <summary>
        /// Keyed by camera index and refilled when cameras are recreated.
        /// </summary>
        private Dictionary<int, Camera> _indexedMirrors;
        private bool _isInteriorHotSpot;
        // One camera per mirror keeps each mirror's aspect. Global mode keeps the old shared target.
        private bool _isPerMirror;

        // Game mode & race state tracking
        private RaceMode _raceMode;
        /// <summary>
        /// Kept so UnsubscribeFromRaceMode can remove the VehiclesPlaced handler from the same
        /// module it was added to.
        /// </summary>
        private IRaceStartPlacingModule _raceStartPlacingModule;
        /// <summary>
        /// True from successful placement or race start until finish, restart or unsubscribe. In
        /// play mode, mirrors attach only while this is set.
        /// </summary>
        private bool _isRacing;

        /// <summary>
        /// Cache of the hotspot rect lookups. AttachCameras searches the hierarchy again only when
        /// all three are null, which OnCreationCompleted forces after the vehicle is rebuilt.
        /// </summary>
        private VehicleMirrorsRect _foundMiddleRect;
        private VehicleMirrorsRect _foundLeftRect;
        private VehicleMirrorsRect _foundRightRect;
        /// <summary>
        /// Scratch AABB rebuilt for each mirror during culling.
        /// </summary>
        private Bounds _cullBounds;
        
        // === METHODS ===
        public void OnQualityChanged()
        {
            // Cache quality
            _mirrorQuality = GraphicsQuality.GetQuality<VehicleMirrorsQuality>();

            // Only attach cameras out of play mode or in race (not in freeroam, not in menus, etc.)
            bool shouldAttach = _isRacing || !Application.isPlaying;

            // Attach or remove cameras based on quality and race state
            var isMirrorOn = _mirrorQuality != null && _mirrorQuality.Enabled && shouldAttach;
            // Quality missing, mirrors disabled, or not racing in play mode all tear the cameras
            // and target down. Outside play mode shouldAttach is always true, so edit mode follows
            // quality alone.
            if (!isMirrorOn)
            {
                DetachCameras();
            }
            else
            {
                // Attaching again with cameras already present reuses them when the camera count
                // matches; see the else branch in AttachCameras.
                AttachCameras(_mirrorQuality);
            }
        }

        #region Game Mode & Race Tracking
        private void SubscribeToRaceMode()
        {
            // Only a RaceMode counts; any other game mode, or no manager, leaves _raceMode null
            // and _isRacing false.
            var gameModeManager = GameModeManager.TryGetInstance;
            _raceMode = gameModeManager != null ? gameModeManager.CurrentGameMode as RaceMode : null;
            // Seeds the flag from the live race state, so a controller enabled mid-race attaches
            // at once rather than waiting for the next event.
            _isRacing = _raceMode != null && _raceMode.IsRaceStarted;

            if (_raceMode != null)
            {
                _raceMode.RaceStarted += OnRaceStarted;
                _raceMode.RaceFinished += OnRaceFinished;
                _raceMode.RestartRace += OnRestartRace;

                // The placement module is optional. Without it, mirrors wait for RaceStarted.
                if (_raceMode.TryGetFirstModuleOfType(out _raceStartPlacingModule))
                {
                    _raceStartPlacingModule.VehiclesPlaced += OnVehiclesPlaced;
                }
            }
        }

        /// <summary>
        /// Handlers are removed from the same instances they were added to before the references
        /// are cleared, so a later SubscribeToRaceMode cannot double-subscribe.
        /// </summary>
        private void UnsubscribeFromRaceMode()
        {
            if (_raceStartPlacingModule != null)
            {
                _raceStartPlacingModule.VehiclesPlaced -= OnVehiclesPlaced;
                _raceStartPlacingModule = null;
            }

            if (_raceMode != null)
            {
                _raceMode.RaceStarted -= OnRaceStarted;
                _raceMode.RaceFinished -= OnRaceFinished;
                _raceMode.RestartRace -= OnRestartRace;
                _raceMode = null;
            }

            _isRacing = false;
        }

        /// <summary>
        /// Bound to both GameModeStarted and GameModeStopped. Either way the old race mode is
        /// dropped and whatever mode is current is picked up again.
        /// </summary>
        private void OnGameModeChanged(IGameMode gameMode)
        {
            // Unsubscribe from previous race mode and subscribe to new one if applicable
            UnsubscribeFromRaceMode();
            SubscribeToRaceMode();

            // update quality check (this will attach/remove cameras based on new race state and quality)
            OnQualityChanged();
        }

        /// <summary>
        /// A failed placement leaves the racing state and cameras untouched. A successful one
        /// counts as racing, so mirrors are ready on the grid before RaceStarted.
        /// </summary>
        private void OnVehiclesPlaced(IRaceStartPlacingModule sender, bool isPlacementSuccessful)
        {
            if (!isPlacementSuccessful)
                return;

            _isRacing = true;
            OnQualityChanged();
        }

        private void OnRaceStarted()
        {
            _isRacing = true;
            OnQualityChanged();
        }

        /// <summary>
        /// Finishing, with or without giving up, turns mirrors off in play mode; the arguments are
        /// not used.
        /// </summary>
        private void OnRaceFinished(bool playerGaveUp, float time)
        {
            _isRacing = false;
            OnQualityChanged();
        }

        /// <summary>
        /// Restart clears racing, so mirrors stay off until the next placement or start event.
        /// </summary>
        private void OnRestartRace()
        {
            _isRacing = false;
            OnQualityChanged();
        }
        #endregion

        /// <summary>
        /// Cameras render only while the interior hotspot is active. The flag starts false, so the
        /// first call with false does nothing and mirrors stay off until an interior hotspot is
        /// reported.
        /// </summary>
        public void CameraHotspotChanged(bool isInteriorHotspot)
        {
            // Only react to actual hotspot changes, so repeated notifications do not reset the cameras.
            if (isInteriorHotspot != _isInteriorHotSpot)
            {
                _isInteriorHotSpot = isInteriorHotspot;
                ApplyHotspotStatus();
            }
        }

        /// <summary>
        /// Turns every camera on or off by the hotspot flag and sets the mirror keyword to match.
        /// With no cameras it returns before touching materials, so the keyword is left as
        /// DetachCameras set it.
        /// </summary>
        private void ApplyHotspotStatus()
        {
            if (_mirrorCameras == null)
                return;

            foreach (var mirrorCamera in _mirrorCameras)
            {
                if (mirrorCamera != null)
                    mirrorCamera.enabled = _isInteriorHotSpot;
            }

            // Set shader keyword that enable cam mirrors.
            if (_mirrorMaterials != null)
            {
                var lenMirrorMats = _mirrorMaterials.Length;
                for (int i = 0; i < lenMirrorMats; ++i)
                {
                    GraphicsHelper.SetKeyword(KeywordsName.MirrorsEnabled, _isInteriorHotSpot, _mirrorMaterials[i]);
                }
            }
        }

        // special LateUpdate to guaranty order before rendering.
        public void LateUpdate()
        {
            // Nothing to cull or aim when outside the interior hotspot or when no cameras exist.
            if (!_isInteriorHotSpot || _mirrorCameras == null || _mirrorCameras.Length == 0)
                return;

            var playerCamera = GetPlayerCamera();
            // Visibility runs first because SetupMirrorCameras skips disabled cameras, so mirrors
            // out of view are neither aimed nor rendered.
            UpdateMirrorVisibility(playerCamera);

            if (_isPerMirror)
                SetupMirrorCameras();
        }

        /// <summary>
        /// Sets each camera's enabled state from whether its mirror's world AABB intersects the
        /// player camera frustum. Without a player camera, culling is impossible and every camera
        /// is turned on.
        /// </summary>
        private void UpdateMirrorVisibility(Camera playerCamera)
        {
            if (playerCamera == null)
            {
                for (int i = 0; i < _mirrorCameras.Length; ++i)
                {
                    if (_mirrorCameras[i] != null)
                        _mirrorCameras[i].enabled = true;
                }

                return;
            }

            GraphicsHelper.ExtractFrustumPlanes(playerCamera, _cullingPlanes);
            var anyVisible = false;
            // Runs over all three rect slots even in global mode, where only the combined
            // anyVisible result is used. A slot with no rect counts as not visible.
            for (int i = 0; i < MirrorCount; ++i)
            {
                var visible = false;
                if (_mirrorRects[i] != null)
                {
                    BuildMirrorWorldBounds(_mirrorRects[i], ref _cullBounds);
                    visible = GeometryUtility.TestPlanesAABB(_cullingPlanes, _cullBounds);
                }

                _mirrorVisible[i] = visible;
                anyVisible |= visible;
            }

            if (_isPerMirror)
            {
                // Per-mirror camera i follows the visibility of rect slot i, so each mirror
                // renders only while it is on screen.
                for (int i = 0; i < _mirrorCameras.Length; ++i)
                {
                    if (_mirrorCameras[i] != null)
                        _mirrorCameras[i].enabled = _mirrorVisible[i];
                }

                return;
            }

            // Global mode renders all mirrors through camera 0, so it stays on while any mirror is
            // visible.
            if (_mirrorCameras[0] != null)
                _mirrorCameras[0].enabled = anyVisible;
        }

        private Camera GetPlayerCamera()
        {
            var cameraManager = Game.Camera.CameraManager.TryGetInstance;
            return cameraManager != null ? cameraManager.MainCamera : null;
        }

        /// <summary>
        /// Builds an axis-aligned box around the mirror rectangle from its half-width and
        /// half-height axes in world space. Each extent is the sum of the absolute axis components,
        /// which encloses the rotated rectangle; for example, half-axes (0.1,0,0) and (0,0.05,0.05)
        /// give extents (0.1,0.05,0.05).
        /// </summary>
        private void BuildMirrorWorldBounds(VehicleMirrorsRect mirrorRect, ref Bounds bounds)
        {
            var rectTransform = mirrorRect.transform;
            var localRight = rectTransform.right * (mirrorRect.Bounds.x * 0.5f);
            var localUp = rectTransform.up * (mirrorRect.Bounds.y * 0.5f);

            bounds.center = rectTransform.position;
            bounds.extents = new Vector3(
                Mathf.Abs(localRight.x) + Mathf.Abs(localUp.x),
                Mathf.Abs(localRight.y) + Mathf.Abs(localUp.y),
                Mathf.Abs(localRight.z) + Mathf.Abs(localUp.z));
        }

        /// <summary>
        /// Directions come from this vehicle's transform, not the mirror's. Straight back is
        /// -forward, and the side mirrors blend it with ±right by the outward angle.
        /// </summary>
        private void SetupMirrorCameras()
        {
            var outwardAngle    = _sideMirrorOutwardAngle * Mathf.Deg2Rad;
            var back            = -transform.forward;
            var outward         = transform.right * Mathf.Sin(outwardAngle);
            var alongBack       = back * Mathf.Cos(outwardAngle);
            var up              = transform.up;
            var lenMirrorCams   = _mirrorCameras.Length;

            for (int i = 0; i < lenMirrorCams; ++i)
            {
                var mirrorCamera = _mirrorCameras[i];
                // Disabled cameras were culled this frame, and a missing rect has no position to
                // aim from.
                if (mirrorCamera == null || !mirrorCamera.enabled || _mirrorRects[i] == null)
                    continue;

                var aimDirection = GetMirrorAimDirection(i, back, alongBack, outward);
                SetupMirrorCameraFrustum(mirrorCamera, _mirrorRects[i], aimDirection, up);
            }
        }

        /// <summary>
        /// Left turns away toward -right and right toward +right, by _sideMirrorOutwardAngle. Index
        /// 0 and any other index look straight back.
        /// </summary>
        private Vector3 GetMirrorAimDirection(int cameraIndex, Vector3 back, Vector3 alongBack, Vector3 outward)
        {
            switch ((CameraIndex)cameraIndex)
            {
                case CameraIndex.Left:
                    return alongBack - outward;
                case CameraIndex.Right:
                    return alongBack + outward;
                default:
                    return back;
            }
        }

        /// <summary>
        /// Places the camera behind the mirror along the aim direction, at the distance where its
        /// vertical field of view exactly spans the mirror's world height. The near plane then sits
        /// at the mirror plane plus the offset, so nothing between camera and mirror is drawn.
        /// Example: height 0.1 m and FOV 40° give 0.05 / tan 20° ≈ 0.137 m, and near ≈ 0.187 m.
        /// </summary>
        private void SetupMirrorCameraFrustum(Camera mirrorCamera, VehicleMirrorsRect mirrorRect, Vector3 aimDirection, Vector3 up)
        {
            GetMirrorWorldSize(mirrorRect, out _, out var worldHeight);
            var vFov = mirrorCamera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            var distance = Mathf.Max(MinMirrorCameraDistance, worldHeight * 0.5f / Mathf.Tan(vFov));
            var mirrorRectTransform = mirrorRect.transform;

            mirrorCamera.transform.SetPositionAndRotation(
                mirrorRectTransform.position - aimDirection * distance,
                Quaternion.LookRotation(aimDirection, up));
            mirrorCamera.nearClipPlane = distance + _mirrorNearPlaneOffset;
        }

        private bool IsMirrorShader(string shaderName)
        {
            return _mirrorShaderName.Equals(shaderName);
        }

        /// <summary>
        /// Runs once per null _mirrorMaterials: it collects the distinct mirror-shader materials
        /// from every child renderer, including inactive ones, and overwrites each renderer's
        /// rendering layer mask along the way.
        /// </summary>
        public void FillMirrorsMaterialsAndRenderingLayers()
        {
            if (_mirrorMaterials != null)
                return;

            // Collect mirror materials
            HashSet<Material> foundMirrorMaterials = new HashSet<Material>();
            // Passing true includes inactive children, so mirrors on hidden parts are also found
            // and tagged.
            var foundRenderers = GetComponentsInChildren<Renderer>(true);
            for(int i = 0; i < foundRenderers.Length; ++i)
            {
                // Get materials
                var foundMats = GraphicsHelper.GetInstantiatedMaterials(foundRenderers[i]);
                var isMirrorShaderFound = false;

                // Register materials tagged...
                for (int j = 0; j < foundMats.Length; ++j)
                {
                    var foundMat = foundMats[j];
                    if(foundMat != null && foundMat.shader != null && IsMirrorShader(foundMat.shader.name))
                    {
                        // The HashSet keeps a material shared by several renderers only once.
                        foundMirrorMaterials.Add(foundMat);
                        isMirrorShaderFound = true;
                    }
                }

                // Every renderer gets the base mask; those with at least one mirror material also
                // get the glass bits. The assignment replaces, rather than merges with, the
                // renderer's previous mask.
                uint targetedRenderingLayer = (uint)_renderingLayerMask;
                if (isMirrorShaderFound)
                {
                    targetedRenderingLayer |= (uint)_glassRenderingLayerMask;
                }

                // Set Rendering Layer mask
                foundRenderers[i].renderingLayerMask = targetedRenderingLayer;
            }

            _mirrorMaterials = new Material[foundMirrorMaterials.Count];
            foundMirrorMaterials.CopyTo(_mirrorMaterials);
            
        }

        /// <summary>
        /// One-shot handler: it unsubscribes itself, then rescans materials and clears the cached
        /// rects, because building the vehicle can change renderers and hotspots. OnQualityChanged
        /// then reattaches with the new set.
        /// </summary>
        private void OnCreationCompleted(IBuilderAccessor obj)
        {
            if (_vehicleActor != null)
                _vehicleActor.CreationCompletedEvent -= OnCreationCompleted;

            _mirrorMaterials = null;
            FillMirrorsMaterialsAndRenderingLayers();
            _foundMiddleRect    = null;
            _foundLeftRect      = null;
            _foundRightRect     = null;
            OnQualityChanged();
        }

        public void AttachCameras(VehicleMirrorsQuality quality)
        {

            // No quality, mirrors disabled, or no mirror materials found means nothing to render
            // into. Existing cameras are left as they are in that case.
            if (quality == null || !quality.Enabled || _mirrorMaterials == null || _mirrorMaterials.Length == 0)
                return;

            // Find mirror screen rects
            if (_foundMiddleRect  == null && _foundLeftRect    == null && _foundRightRect  == null)
            {
                _foundMiddleRect    = transform.FindChildRecursively(HotspotMiddleMirrorName)?.GetComponent<VehicleMirrorsRect>();
                _foundLeftRect      = transform.FindChildRecursively(HotspotLeftMirrorName)?   .GetComponent<VehicleMirrorsRect>();
                _foundRightRect     = transform.FindChildRecursively(HotspotRightMirrorName)?  .GetComponent<VehicleMirrorsRect>();
            }
            var middleRect    = _foundMiddleRect;
            var leftRect      = _foundLeftRect;
            var rightRect     = _foundRightRect;

            // With no mirror hotspot at all there is nothing to place cameras on, so the method
            // returns before creating a target.
            if(middleRect == null && leftRect == null && rightRect == null)
                return;

            _mirrorRects[0] = middleRect;
            _mirrorRects[1] = leftRect;
            _mirrorRects[2] = rightRect;

            // Only the PerMirrorCamera level uses per-mirror viewports, field of view, parenting
            // and glass-only layer exclusion. Every other level uses the global path.
            _isPerMirror = quality.QualityLevel == VehicleMirrorsQuality.QualityLevelEnum.PerMirrorCamera;

            var packing = ComputeMirrorPacking(quality, leftRect, middleRect, rightRect);
            var sideWidthNormalized = packing.SideWidthNorm;
            var middleWidthNormalized = packing.MiddleWidthNorm;
            var sideHeightNormalized = packing.SideHeightNorm;
            var middleHeightNormalized = packing.MiddleHeightNorm;

            // Shader aspect uniform: per-mirror entries are normalized heights in the packed target; global mode uses the full height.
            var sideShaderAspect    = _isPerMirror ? sideHeightNormalized : 1.0f;
            var middleShaderAspect  = _isPerMirror ? middleHeightNormalized : 1.0f;
            var aspectRatio = new float4(sideShaderAspect, middleShaderAspect, sideWidthNormalized, middleWidthNormalized);

            // Create cameras
            if (_mirrorCameras == null || _mirrorCameras.Length != quality.CameraCount)
            {
                DetachCameras();

                _indexedMirrors ??= new Dictionary<int, Camera>(MirrorCount);
                _indexedMirrors.Clear();

                // One target shared by every camera. In per-mirror mode each camera draws its own
                // viewport rectangle of it.
                _mirrorsTarget = new RenderTexture(packing.TextureWidth, packing.TextureHeight, quality.DepthBufferBits, quality.GraphicsFormat)
                {
                    name = "MirrorsRenderTexture of " + gameObject.name
                };

                _mirrorCameras = new Camera[quality.CameraCount];
                _mirrorSRPCameras = new DrasarioSRPCamera[quality.CameraCount];
                _mirrorCameraObjects = new GameObject[quality.CameraCount];
                var mirrorCamsCount = _mirrorCameras.Length;
                for (int cameraIndex = 0; cameraIndex < mirrorCamsCount; cameraIndex++)
                {
                    // In per-mirror mode a slot whose rect is missing gets no camera, and its
                    // array entries stay null. In global mode every camera is parented to the same
                    // global hotspot.
                    var hotspot = ResolveCameraHotspot(cameraIndex);
                    if (hotspot == null)
                        continue;

                    // Camera lives inside the mirror hotspot transform and is driven by the hotspot - see @CameraHotspotManager.cs
                    var cameraGo = new GameObject($"MirrorCamera_{(CameraIndex)cameraIndex}");
                    // DontSave keeps these runtime cameras out of saved scenes, which matters
                    // because the component also runs in edit mode.
                    cameraGo.hideFlags = HideFlags.DontSave;
                    // Passing false keeps a local identity pose, so the camera starts at the
                    // hotspot's position and orientation.
                    cameraGo.transform.SetParent(hotspot, false);
                    cameraGo.layer = hotspot.gameObject.layer;
                    _mirrorCameraObjects[cameraIndex] = cameraGo;

                    _mirrorCameras[cameraIndex] = cameraGo.AddComponent<Camera>();
                    _mirrorCameras[cameraIndex].orthographic = false;
                    _mirrorCameras[cameraIndex].cameraType = CameraType.Reflection;
                    _mirrorCameras[cameraIndex].allowDynamicResolution = false;
                    _mirrorCameras[cameraIndex].fieldOfView = GetCameraFieldOfView(quality, cameraIndex);
                    _mirrorCameras[cameraIndex].targetTexture = _mirrorsTarget;
                    _mirrorCameras[cameraIndex].nearClipPlane = quality.NearClipPlane;
                    _mirrorCameras[cameraIndex].farClipPlane = quality.FarClipPlane;
                    _mirrorCameras[cameraIndex].rect = GetCameraViewportRect(cameraIndex, _isPerMirror, sideWidthNormalized, middleWidthNormalized, sideHeightNormalized, middleHeightNormalized);
                    
                    // Cameras start disabled. ApplyHotspotStatus at the end of this method turns
                    // them on only if the interior hotspot is active.
                    _mirrorCameras[cameraIndex].enabled = false;
                    // The complement of the chosen mask is given to DrasarioSRPCamera, clearing
                    // the bits set on this vehicle's renderers: the glass bits in per-mirror mode,
                    // and the base bits in global mode.
                    uint renderingMask = _isPerMirror ? (uint)_glassRenderingLayerMask : (uint)_renderingLayerMask;
                    _mirrorSRPCameras[cameraIndex] = cameraGo.AddComponent<DrasarioSRPCamera>();
                    _mirrorSRPCameras[cameraIndex].RenderingLayerMask = ~(int)renderingMask;

                    _indexedMirrors.TryAdd(cameraIndex, _mirrorCameras[cameraIndex]);
                }
            }
            else
            {
                // Camera count unchanged: update render target only if the per-mirror packing changed.
                var targetChanged = _mirrorsTarget == null
                                    || _mirrorsTarget.width != packing.TextureWidth
                                    || _mirrorsTarget.height != packing.TextureHeight
                                    || _mirrorsTarget.graphicsFormat != quality.GraphicsFormat;

                if (targetChanged)
                {
                    if (_mirrorsTarget != null)
                        Object.DestroyImmediate(_mirrorsTarget);

                    _mirrorsTarget = new RenderTexture(packing.TextureWidth, packing.TextureHeight, quality.DepthBufferBits, quality.GraphicsFormat)
                    {
                        name = "MirrorsRenderTexture of " + gameObject.name
                    };
                }

                var lenMirrorCamsUpdate = _mirrorCameras.Length;
                for (int cameraIndex = 0; cameraIndex < lenMirrorCamsUpdate; cameraIndex++)
                {
                    if (_mirrorCameras[cameraIndex] == null)
                        continue;

                    _mirrorCameras[cameraIndex].fieldOfView = GetCameraFieldOfView(quality, cameraIndex);
                    _mirrorCameras[cameraIndex].nearClipPlane = quality.NearClipPlane;
                    _mirrorCameras[cameraIndex].farClipPlane = quality.FarClipPlane;
                    _mirrorCameras[cameraIndex].targetTexture = _mirrorsTarget;
                    _mirrorCameras[cameraIndex].rect = GetCameraViewportRect(cameraIndex, _isPerMirror, sideWidthNormalized, middleWidthNormalized, sideHeightNormalized, middleHeightNormalized);
                }
            }

            // Update Material properties
            var lenMirrorMats = _mirrorMaterials.Length;
            // Every collected mirror material gets the same target and aspect vector.
            for (int i = 0; i < lenMirrorMats; ++i)
            {
                _mirrorMaterials[i].SetTexture(Uniforms.MirrorsTexProperty, _mirrorsTarget);
                _mirrorMaterials[i].SetVector(Uniforms.AspectRatioProperty, aspectRatio);
            }

            // Apply hotspot status
            ApplyHotspotStatus();
        }

        /// <summary>
        /// Fits the side mirrors (the larger of left and right) and the middle mirror side by side
        /// into one texture at PixelsPerMeter, then shrinks uniformly if it exceeds the quality
        /// limits. Example: sides 0.2×0.1 m, middle 0.3×0.08 m, at 1000 px/m give 200×100 and
        /// 300×80, so the texture is 700×100. A width limit of 350 gives downscale 0.5: sides
        /// 100×50, middle 150×40, texture 350×50, normalised side width ≈0.286 and middle height
        /// 0.8.
        /// </summary>
        private MirrorPacking ComputeMirrorPacking(VehicleMirrorsQuality quality, VehicleMirrorsRect leftRect, VehicleMirrorsRect middleRect, VehicleMirrorsRect rightRect)
        {
            var maxSideWorldWidth = 0f;
            var maxSideWorldHeight = 0f;
            AccumulateMirrorWorldSize(leftRect, ref maxSideWorldWidth, ref maxSideWorldHeight);
            AccumulateMirrorWorldSize(rightRect, ref maxSideWorldWidth, ref maxSideWorldHeight);

            var middleWorldWidth = 0f;
            var middleWorldHeight = 0f;
            AccumulateMirrorWorldSize(middleRect, ref middleWorldWidth, ref middleWorldHeight);

            var pixelsPerMeter = quality.PixelsPerMeter;
            var sideWidthPixels = ToPixels(pixelsPerMeter * maxSideWorldWidth);
            var sideHeightPixels = ToPixels(pixelsPerMeter * maxSideWorldHeight);
            var middleWidthPixels = ToPixels(pixelsPerMeter * middleWorldWidth);
            var middleHeightPixels = ToPixels(pixelsPerMeter * middleWorldHeight);
            // Two side slots plus the middle one. The max with 1 keeps the texture valid when
            // every mirror is missing or zero-sized.
            var textureWidth = math.max(1, 2 * sideWidthPixels + middleWidthPixels);
            var textureHeight = math.max(1, math.max(sideHeightPixels, middleHeightPixels));

            // One factor for both axes, taken from whichever limit is exceeded more, so the aspect
            // of each mirror is kept.
            var downscale = 1.0f;
            if (textureWidth > quality.TextureWidth)
                downscale = math.min(downscale, (float)quality.TextureWidth / textureWidth);
            if (textureHeight > quality.TextureHeight)
                downscale = math.min(downscale, (float)quality.TextureHeight / textureHeight);

            if (downscale < 1.0f)
            {
                sideWidthPixels = ScalePixels(sideWidthPixels, downscale);
                sideHeightPixels = ScalePixels(sideHeightPixels, downscale);
                middleWidthPixels = ScalePixels(middleWidthPixels, downscale);
                middleHeightPixels = ScalePixels(middleHeightPixels, downscale);
                // Size is recomputed from the scaled pieces because ScalePixels truncates, so the
                // total can fall a little below the limit.
                textureWidth = math.max(1, 2 * sideWidthPixels + middleWidthPixels);
                textureHeight = math.max(1, math.max(sideHeightPixels, middleHeightPixels));
            }

            return new MirrorPacking
            {
                TextureWidth = textureWidth,
                TextureHeight = textureHeight,
                SideWidthNorm = sideWidthPixels / (float)textureWidth,
                MiddleWidthNorm = middleWidthPixels / (float)textureWidth,
                SideHeightNorm = sideHeightPixels / (float)textureHeight,
                MiddleHeightNorm = middleHeightPixels / (float)textureHeight,
            };
        }

        /// <summary>
        /// World size is the rect's local Bounds times the absolute lossy scale, so a mirrored
        /// (negative) scale still gives positive sizes.
        /// </summary>
        private static void GetMirrorWorldSize(VehicleMirrorsRect mirrorRect, out float worldWidth, out float worldHeight)
        {
            var lossyScale = mirrorRect.transform.lossyScale;
            worldWidth = mirrorRect.Bounds.x * math.abs(lossyScale.x);
            worldHeight = mirrorRect.Bounds.y * math.abs(lossyScale.y);
        }

        /// <summary>
        /// A missing rect leaves the running maxima unchanged, so a vehicle with only one side
        /// mirror still reserves that width for both side slots.
        /// </summary>
        private static void AccumulateMirrorWorldSize(VehicleMirrorsRect mirrorRect, ref float width, ref float height)
        {
            if (mirrorRect == null)
                return;

            GetMirrorWorldSize(mirrorRect, out var worldWidth, out var worldHeight);
            width = math.max(width, worldWidth);
            height = math.max(height, worldHeight);
        }

        /// <summary>
        /// Zero, negative and NaN inputs all give 0. Any positive value rounds up to at least 1
        /// pixel, for example 0.3 becomes 1 and 199.2 becomes 200.
        /// </summary>
        private static int ToPixels(float value)
        {
            if (!(value > 0.0f))
                return 0;

            return math.max(1, (int)math.ceil(value));
        }

        /// <summary>
        /// Truncates toward zero but never lets a non-empty size vanish, so 3 × 0.2 gives 1 rather
        /// than 0.
        /// </summary>
        private static int ScalePixels(int pixels, float scale)
        {
            if (pixels <= 0)
                return 0;

            return math.max(1, (int)(pixels * scale));
        }

        /// <summary>
        /// Global mode searches the hierarchy for the global hotspot each time it is called, so all
        /// global cameras share one parent. A null result means that camera is skipped.
        /// </summary>
        private UnityEngine.Transform ResolveCameraHotspot(int cameraIndex)
        {
            if (_isPerMirror)
            {
                var rect = _mirrorRects[cameraIndex];
                return rect != null ? rect.transform : null;
            }

            return transform.FindChildRecursively(HotspotGlobalMirrorName);
        }

        /// <summary>
        /// In per-mirror mode index 0 takes the middle field of view and every other index takes
        /// the side field of view.
        /// </summary>
        private float GetCameraFieldOfView(VehicleMirrorsQuality quality, int cameraIndex)
        {
            if (!_isPerMirror)
                return quality.GlobalCameraFieldOfView;

            return cameraIndex == (int)CameraIndex.GlobalMiddle
                                    ? quality.MiddleMirrorFieldOfView
                                    : quality.SideMirrorFieldOfView;
        }

        /// <summary>
        /// Global cameras fill the whole target. Per-mirror viewports put left at the right edge,
        /// right at the left edge and middle centred, each vertically centred. With the packing
        /// example, left is x 0.714 w 0.286, right x 0, middle x 0.286 y 0.1 h 0.8.
        /// </summary>
        private Rect GetCameraViewportRect(int cameraIndex, bool perMirror, float sideSize, float middleSize, float aspectSide, float aspectMiddle)
        {
            if (!perMirror)
                return new Rect(0, 0, 1, 1);

            switch ((CameraIndex)cameraIndex)
            {
                case CameraIndex.Left:
                    return new Rect(1 - sideSize, (1 - aspectSide) * 0.5f, sideSize, aspectSide);
                case CameraIndex.Right:
                    return new Rect(0, (1 - aspectSide) * 0.5f, sideSize, aspectSide);
                default:
                    return new Rect((1 - middleSize) * 0.5f, (1 - aspectMiddle) * 0.5f, middleSize, aspectMiddle);
            }
        }

        /// <summary>
        /// Turns the keyword off first, so materials stop sampling the target before it is
        /// released. It then destroys the SRP camera component and the camera GameObject, which
        /// also removes the Camera, and clears all arrays.
        /// </summary>
        public void DetachCameras()
        {
            // Detach shader properties
            if(_mirrorMaterials != null)
            {
                var len = _mirrorMaterials.Length;
                for(int i = 0; i < len; ++i)
                {
                    GraphicsHelper.SetKeyword(KeywordsName.MirrorsEnabled, false, _mirrorMaterials[i]);
                }
            }

            if (_mirrorCameras != null && _mirrorCameras.Length != 0)
            {
                var mirrorCamsCount = _mirrorCameras.Length;
                for (int i = 0; i < mirrorCamsCount; i++)
                {
                    // Entries may be null where a slot had no hotspot, so each one is checked on
                    // its own.
                    if (_mirrorSRPCameras[i] != null)
                    {
                        Object.DestroyImmediate(_mirrorSRPCameras[i]);
                        _mirrorSRPCameras[i] = null;
                    }

                    _mirrorCameras[i] = null;
                    if (_mirrorCameraObjects[i] != null)
                    {
                        Object.DestroyImmediate(_mirrorCameraObjects[i]);
                        _mirrorCameraObjects[i] = null;
                    }
                }
            }

            _mirrorSRPCameras = null;
            _mirrorCameras = null;
            _mirrorCameraObjects = null;

            if (_mirrorsTarget != null)
            {
                _mirrorsTarget.Release();
                _mirrorsTarget = null;
            }
        }

        /// <summary>
        /// Runs before Start on first enable. The scan here means Start's call finds materials
        /// already collected and returns early.
        /// </summary>
        public void OnEnable()
        {
            FillMirrorsMaterialsAndRenderingLayers();

            // Game-mode and race tracking exist only in play mode. In edit mode _isRacing stays
            // false and OnQualityChanged attaches by quality alone.
            if (Application.isPlaying)
            {
                GameModeManager gameModeManager = GameModeManager.TryGetInstance;
                if (gameModeManager != null)
                {
                    gameModeManager.GameModeStarted += OnGameModeChanged;
                    gameModeManager.GameModeStopped += OnGameModeChanged;
                }

                SubscribeToRaceMode();
            }

            // Applied immediately, then kept current through the global quality events.
            OnQualityChanged();
            GraphicsQuality.qualityInitializedEventHandlers += OnQualityChanged;
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
        }

        /// <summary>
        /// Same teardown as OnDisable, plus dropping the camera dictionary.
        /// </summary>
        public void OnDestroy()
        {
            if (_vehicleActor != null)
                _vehicleActor.CreationCompletedEvent -= OnCreationCompleted;

            DetachCameras();
            GraphicsQuality.qualityInitializedEventHandlers -= OnQualityChanged;
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            // Also drops the race-mode subscriptions and resets _isRacing.
            UnsubscribeFromGameMode();

            _mirrorMaterials = null;
            if(_indexedMirrors != null)
            {
                _indexedMirrors.Clear();
                _indexedMirrors = null;
            }
        }

        public void OnDisable()
        {
            if (_vehicleActor != null)
                _vehicleActor.CreationCompletedEvent -= OnCreationCompleted;

            DetachCameras();
            GraphicsQuality.qualityInitializedEventHandlers -= OnQualityChanged;
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            UnsubscribeFromGameMode();

            // Cleared so the next OnEnable rescans renderers instead of reusing this list.
            _mirrorMaterials = null;
        }

        private void UnsubscribeFromGameMode()
        {
            var gameModeManager = GameModeManager.TryGetInstance;
            if (gameModeManager != null)
            {
                gameModeManager.GameModeStarted -= OnGameModeChanged;
                gameModeManager.GameModeStopped -= OnGameModeChanged;
            }

            UnsubscribeFromRaceMode();
        }

        /// <summary>
        /// Subscribes to the vehicle's build-completion event, so materials and hotspots are
        /// collected again once the vehicle is fully built.
        /// </summary>
        public void Start()
        {
			FillMirrorsMaterialsAndRenderingLayers();
            _vehicleActor = GetComponent<VehicleActor>();

            if(_vehicleActor != null)
                _vehicleActor.CreationCompletedEvent += OnCreationCompleted;

            _indexedMirrors ??= new Dictionary<int, Camera>(MirrorCount);

            // Reapplies quality now that the vehicle actor is known, in case OnEnable ran before
            // the hierarchy was complete.
            OnQualityChanged();
        }
    }
}
