/*
 * Draws a vehicle's racing line as a row of image quads in a procedural mesh, with vertices and
 * colors computed by DOTS jobs. The constructor builds a child GameObject with a renderer and an
 * empty quad per image, then tries to register with the RacingLineDataCacheSystem of the vehicle's
 * entity world. Once registered, the cache system's scheduling call chains a
 * RacingLineMeshDataComputer job onto its handle, and each TryUpdate reads the finished vertices
 * and colors back into the mesh. Visibility is controlled by a start delay, a fade countdown and
 * the GameObject's active state, and Destroy releases the registration and native resources.
 */
namespace Drasario.Racing.RacingLine
{
    using System.Collections.Generic;

    using UnityEngine;
    using UnityEngine.Rendering;

    using Unity.Burst;
    using Unity.Collections;
    using Unity.Jobs;

    using static Drasario.Common.Utils;

    using Drasario.DOTS;
    using Drasario.Ai.DOTS;
    using Drasario.Vehicle;

    using Drasario.Common;
    using Drasario.RacingLine.DOTS;
    using Drasario.Core.Game;
    using Drasario.Racing.Game;
    using Unity.Mathematics;
    using Drasario.Vehicle.DOTS;
    using Unity.Entities;

    using Logger = Drasario.Common.Logger;

    /// <summary>
    /// Owns native memory through the draw settings and the data computer, so Destroy must be
    /// called when the mesh is no longer needed.
    /// </summary>
    public class RacingLineMesh : RacingLineDataCacheSystemClient
    {
        private GameObject _meshGameObject;
        public GameObject MeshGameObject { get { return _meshGameObject; } set { _meshGameObject = value; } }

        private Mesh _mesh;
        
        private Dynamics _dynamics;
        
        private RacingLineDrawOptions _drawOptions;
        private RacingLineMeshDrawSettings _drawSettings;   // Burst consumable struct of drawing settings.

        /// <summary>
        /// Length of the fade currently running; it is the upper end of the interval used to turn
        /// the remaining time into alpha.
        /// </summary>
        private float _initialFadeTime = 1.0f;
        /// <summary>
        /// Remaining fade time, counted down to zero by UpdateFade.
        /// </summary>
        private float _fadeTime;

        /// <summary>
        /// Seconds before the mesh may become active; while positive, ShowMesh keeps the GameObject
        /// inactive and UpdateStartDelay applies the requested state when it runs out.
        /// </summary>
        private float _startDelay;
        private bool _isShown = true;
        private float _alpha = 1.0f;
        public bool IsShown { get { return _isShown; } }

        /// <summary>
        /// Crossed distance read from the cache system at initialization, passed to every job
        /// scheduling.
        /// </summary>
        private float _initialLength;

        private RacingLineDataCacheSystem _racingLineDataCacheSystem;      // Singleton reference to the system managing data fetching for the DOTS jobs consumption.
        private RacingLineDataContainer _racingLineDataContainer;
        
        // Caching data for job consumption.
        private bool _wasDataInitialized;   // Bool allowing to know if we should redo a memory allocation.
        
        /// <summary>
        /// Set to -1 until the first draw, then fed back from the computed drawing data into the
        /// next scheduling.
        /// </summary>
        private int _previousFirstImageIndex = -1;

        private RacingLineMeshDataComputer _racingLineMeshDataComputer;

        public RacingLineMesh(Dynamics dynamics, RacingLineViewComponent racingLineViewComponent)
        {
            _drawOptions = racingLineViewComponent.RacingLineDrawOptions;
            
            if (_drawOptions == null)
            {
                Logger.LogWarning(GetType().Name, "RacingLineDrawOptions is null, can't create mesh");
            }

            _meshGameObject = new GameObject("RacingLineMesh");
            _meshGameObject.transform.parent = racingLineViewComponent.RacingLineRenderer.transform;
            var meshRenderer = (MeshRenderer)_meshGameObject.AddComponent(typeof(MeshRenderer));
            if (_drawOptions.MeshMaterial != null)
            {
                meshRenderer.material = _drawOptions.MeshMaterial;
            }
            _drawSettings = new RacingLineMeshDrawSettings(_drawOptions);

            // Mesh settings
            var meshFilter = (MeshFilter)_meshGameObject.AddComponent(typeof(MeshFilter));
            meshFilter.mesh = new Mesh();
            meshFilter.mesh.name = "RacingLineMesh";
            _mesh = meshFilter.mesh;

            _dynamics = dynamics;

            // The mesh must exist before TryInitializeData, because the data computer is created
            // with a reference to it.
            InitializeMesh();
            
            TryInitializeData();
        }

        public void Destroy()
        {
            // Unregistering first means the cache system no longer schedules against this client
            // once its computer is disposed below.
            if (_racingLineDataCacheSystem != null)
            {
                _racingLineDataCacheSystem.UnregisterToSystem(this);
                _racingLineDataCacheSystem = null;
            }

            _racingLineDataContainer = null;
            if (_racingLineMeshDataComputer != null)
            {
                _racingLineMeshDataComputer.Dispose();
                _racingLineMeshDataComputer = null;
            }

            if (_dynamics != null)
            {
                _dynamics = null;
            }

            _drawSettings.Dispose();
        }

        public bool TryUpdate(float deltaTime)
        {
            // The start delay is ticked before the update check so that a mesh waiting on its
            // delay can activate itself even while inactive.
            if (!CanShow())
                return false;
            
            UpdateStartDelay(deltaTime);

            if (!CanUpdateMesh() || _dynamics.IsDestroyed)
                return false;

            // Initialization is retried every frame until a data container is found and
            // registration succeeds.
            if (!_wasDataInitialized && !TryInitializeData())
                return false;
            
            DrawRacingLine(deltaTime);
            
            return true;
        }

        public void ResetStartDelay()
        {
            // With no drawing mode there is no delay at all.
            _startDelay = _drawOptions.Mode != RacingLineDrawMode.None ? _drawOptions.FirstFadeInDelay : 0.0f;
        }

        public void ShowMesh(bool isShown, float? overridenFadeDuration = null)
        {
            // Calling this always restarts the fade from its full duration, even if a fade was
            // already running.
            var fadeTime = overridenFadeDuration != null ? (float)overridenFadeDuration : _drawOptions.FadeDuration;
            _initialFadeTime = fadeTime;
            _fadeTime = fadeTime;
            // A zero duration skips the fade entirely, e.g. ShowMesh(false, 0) sets alpha to 0 and
            // deactivates at once, while ShowMesh(false) with a 0.5 s FadeDuration keeps the
            // object active so UpdateFade can fade it out and deactivate it at zero.
            if (fadeTime == 0.0f)
            {
                _alpha = isShown ? 1.0f : 0.0f;
            }

            var activateMesh = (isShown || fadeTime != 0.0f) && !(_startDelay > 0.0f);
            if (activateMesh != _meshGameObject.activeSelf)
            {
                _meshGameObject.SetActive(activateMesh);
            }

            _isShown = isShown;
        }

        public JobHandle OnDataCachingScheduled(NativeParallelHashMap<Entity, RacingLineDataCacheSystem.RacingLineUserData> nextCachedData, World world, JobHandle handle)
        {
            // Before the computer exists the incoming handle is returned unchanged, so the cache
            // system's job chain is not affected.
            if (_racingLineMeshDataComputer != null)
                handle = _racingLineMeshDataComputer.ScheduleRacingLineData(_dynamics, ref _drawSettings, _initialLength, _racingLineDataContainer, _racingLineDataCacheSystem, _previousFirstImageIndex, nextCachedData, handle);

            return handle;
        }

        public void UpdateDrawOptions(in RacingLineDrawOptions newDrawOptions)
        {
            // Only the settings struct is rebuilt; the mesh quads and the computer keep the image
            // count they were created with.
            _drawOptions = newDrawOptions;
            _drawSettings.Dispose();
            _drawSettings = new RacingLineMeshDrawSettings(_drawOptions);
        }

        private void InitializeMesh()
        {
            List<Vector3> vert = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            List<Color> colors = new List<Color>();

            // Image i owns vertices 4i to 4i+3 in the order v00, v10, v01, v11, matching the UV
            // corners added below; for i = 2 these are vertices 8 to 11.
            for (int i = 0; i < _drawOptions.ImageCount; i++)
            {
                var zeroColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
                // Colors must initially contain four entries (for each Image vertex) to be not deemed null by the system when copying a modified color list.
                colors.Add(zeroColor);
                colors.Add(zeroColor);
                colors.Add(zeroColor);
                colors.Add(zeroColor);
                
                // We create here the quad for the image
                vert.Add(Vector3.zero);
                vert.Add(Vector3.zero);
                vert.Add(Vector3.zero);
                vert.Add(Vector3.zero);
                uv.Add(new Vector2(0.0f, 0.0f));
                uv.Add(new Vector2(1.0f, 0.0f));
                uv.Add(new Vector2(0.0f, 1.0f));
                uv.Add(new Vector2(1.0f, 1.0f));
                var idx = i * 4;
                var v00 = idx + 0;
                var v10 = idx + 1;
                var v01 = idx + 2;
                var v11 = idx + 3;
                // Two triangles per quad, (v00, v11, v10) and (v00, v01, v11); for i = 2 that is
                // 8, 11, 9 and 8, 10, 11.
                tri.Add(v00);
                tri.Add(v11);
                tri.Add(v10);
                tri.Add(v00);
                tri.Add(v01);
                tri.Add(v11);
            }
            // Clearing first keeps the new triangle indices from being checked against an older
            // vertex array.
            _mesh.Clear();
            _mesh.vertices = vert.ToArray();
            _mesh.triangles = tri.ToArray();
            _mesh.uv = uv.ToArray();
            _mesh.colors = colors.ToArray();
            _mesh.RecalculateBounds();
        }

        private bool CanShow()
        {
            if (_drawOptions.Mode == RacingLineDrawMode.None)
                return false;

            return true;
        }

        private bool CanUpdateMesh()
        {
            // A fade still in progress keeps the mesh updating even when the object is inactive;
            // activeInHierarchy also depends on the parent renderer's state.
            return _meshGameObject.activeInHierarchy || _fadeTime > 0.0f;
        }

        private void UpdateStartDelay(float deltaTime)
        {
            if (_startDelay > 0.0f)
            {
                _startDelay -= deltaTime;
                if (_startDelay <= 0.0f)
                {
                    // Applies the visibility that ShowMesh could not apply while the delay was
                    // running.
                    _meshGameObject.SetActive(_isShown);
                }
            }
        }

        /// <summary>
        /// Fade update
        /// </summary>
        private void UpdateFade(float deltaTime)
        {
            // Fading waits for the start delay. The last two interpolation values are swapped
            // between showing and hiding so the two directions mirror each other, and only the
            // hiding direction deactivates the object when the countdown ends.
            if (_fadeTime > 0.0f && _startDelay <= 0.0f)
            {
                _fadeTime = Mathf.Max(0.0f, _fadeTime - deltaTime);
                if (_isShown)
                {
                    _meshGameObject.SetActive(true);
                    _alpha = _fadeTime.IntervalLerp(0.0f, _initialFadeTime, 1.0f, 0.0f);
                }
                else
                {
                    _alpha = _fadeTime.IntervalLerp(0.0f, _initialFadeTime, 0.0f, 1.0f);
                    if (_fadeTime <= 0.0f)
                    {
                        _meshGameObject.SetActive(false);
                    }
                }
            }
        }

        private void DrawRacingLine(float deltaTime)
        {
            // Nothing is drawn until both the topology results and the mesh results can be read,
            // so the fade does not advance in frames without data.
            if (!_racingLineMeshDataComputer.TryReadComputedRacingLineData(out var racingLineMeshTopologyData, 1)
                || !_racingLineMeshDataComputer.TryReadComputedRacingLineMeshData(out RacingLineMeshData racingLineMeshData, 1))
            {
                return;
            }

            // Empty request lists mean there is nothing to draw this frame, and drawingData[0]
            // below would not be meaningful.
            if (racingLineMeshTopologyData.requestDistances.Length == 0)
                return;

            if (racingLineMeshTopologyData.requestRegistrationDataList.Length == 0)
                return;

            UpdateFade(deltaTime);

            var dynamicsPosition = _dynamics.Position;
            // The computed vertices are placed relative to this position, so the object follows
            // the vehicle each frame.
            _meshGameObject.transform.position = dynamicsPosition;
            
            // Both uploads skip the bounds update so that bounds are recalculated only once, after
            // vertices and colors are in place.
            _mesh.SetVertices(racingLineMeshData.Vertices, 0, racingLineMeshData.Vertices.Length, MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetColors(racingLineMeshData.Colors, 0, racingLineMeshData.Colors.Length, MeshUpdateFlags.DontRecalculateBounds);
            _mesh.RecalculateBounds();
            
            _previousFirstImageIndex = racingLineMeshTopologyData.drawingData[0].PreviousFirstImageIndex;
        }

        private bool TryInitializeData()
        {
            // Each call looks up the system again and resets the start delay, so a retry also
            // restarts the first fade-in delay.
            var dynamicsWorld = Dynamics.GetDynamicsWorld(_dynamics);
            _racingLineDataCacheSystem = dynamicsWorld.GetExistingSystemManaged<RacingLineDataCacheSystem>();

            ResetStartDelay();

            var racingLineAnalysisEntity = Dynamics.GetRacingLineAnalysisEntity(_dynamics);

            if (_racingLineDataCacheSystem.TryGetMostRecentFrameRacingLineUserData(racingLineAnalysisEntity, out var racingLineUserData))
            {
                _initialLength = racingLineUserData.crossedDistance;

                if (TryFetchRacingLineDataContainer(racingLineUserData.racingLineContainerId))
                {
                    _racingLineDataCacheSystem.RegisterToSystem(this);
                    _wasDataInitialized = true;
                }
                
                // A new computer is created whenever user data exists, even if fetching the
                // container failed, so a computer can exist before registration succeeds. Its
                // first argument scales with the image count, e.g. 10 images give 21.
                _racingLineMeshDataComputer?.Dispose();
                _racingLineMeshDataComputer = new RacingLineMeshDataComputer(
                    _drawOptions.ImageCount * 2 + 1,
                    8,
                    _mesh,
                    _drawOptions.ImageCount,
                    2
                );
            }

            return _wasDataInitialized;
        }

        private bool TryFetchRacingLineDataContainer(int racerLineDataContainerId)
        {
            // The container comes from the current game mode regardless of the id, which is used
            // only in the error message.
            if (!TryGetCurrentRacingLineDataContainer(out _racingLineDataContainer))
            {
                Logger.LogError(GetType().Name, "Could not the RacingLineDataContainer : " + racerLineDataContainerId);
                return false;
            }

            return true;
        }
        
        private bool TryGetCurrentRacingLineDataContainer(out RacingLineDataContainer racingLineDataContainer)
        {
            var currentGameMode = GameModeManager.Instance.CurrentGameMode;
            if (currentGameMode == null)
            {
                racingLineDataContainer = null;
                return false;
            }

            // Only the first IRacingLineManagementModule of the game mode is used.
            var racingLineManagementModule = currentGameMode.TryGetFirstModuleOfType<IRacingLineManagementModule>(out var someRacingLineMangementModule) ? someRacingLineMangementModule : null;
            if (racingLineManagementModule == null)
            {
                racingLineDataContainer = null;
                return false;
            }

            // Reports success as soon as a module exists, whatever the module returns.
            racingLineDataContainer = racingLineManagementModule.GetRacingLineDataContainer();
            return true;
        }

        /// <summary>
        /// Calls to this method, including evaluation of their arguments, are removed unless
        /// DEBUG_RACING_LINE_RENDERER is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_RACING_LINE_RENDERER")]
        public void LogError(string message)
        {
            Logger.LogError(GetType().Name, message);
        }
    }
}
