/*
 * Abstract base for dashboard screens drawn into a render texture by a camera loaded from an
 * addressable prefab. Initialize starts the camera load, creates the texture and hands it to the
 * subclass through ApplyTexture. Once the prefab arrives, the camera is instantiated under the
 * director, renders into that texture and drives the Canvas, and subscribers are notified. Dispose
 * releases the loader, the texture and all references.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.AddressablesHelpers;
using Drasario.Graphics;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Vehicle
{
    using Camera = UnityEngine.Camera;
    [Serializable]
    [RequireComponent(typeof(Canvas))]
    [HelpURL("https://wiki.example/wiki/spaces/EN/pages/2696904705/Dynamic+Dashboards#IDashboardTexture")]
    public abstract class IDashboardTexture : MonoBehaviour, IDashboardComponent
    {
        [Header("Rendering Settings")]
        [SerializeField]
        private AssetReference _dashboardCameraReference;
        [SerializeField]
        private Vector2 _renderTextureSize = Vector2.one;
        /// <summary>
        /// Depth buffer bits passed to the RenderTexture constructor, limited to the enum's 0, 16,
        /// 24 or 32.
        /// </summary>
        [SerializeField]
        private RenderTextureDepthOption _renderTextureDepth = RenderTextureDepthOption._24;
        [SerializeField]
        private RenderTextureFormat _renderTextureFormat;

        private Camera _renderingCamera;
        private DashboardDirector _dashboardDirector;
        private RenderTexture _renderTexture;
        private AddressableLoader<GameObject> _dashboardCameraLoader;
        private Canvas _canvas;
        private Action<Camera> _renderingCameraInstantiatedEvent;

        // ########################################
        // Properties
        // ########################################
        #region Properties

        public bool HasUpdate => false;
        /// <summary>
        /// Null until the camera prefab has loaded, and again after Dispose.
        /// </summary>
        public Camera RenderingCamera => _renderingCamera;
        #endregion


        public event Action<Camera> RenderingCameraInstantiated
        {
            add
            {
                // Removing first keeps one delegate from being subscribed twice; subscribers added
                // after the camera exists aren't called back and can read RenderingCamera instead.
                _renderingCameraInstantiatedEvent -= value;
                _renderingCameraInstantiatedEvent += value;
            }
            remove => _renderingCameraInstantiatedEvent -= value;
        }           
        #region Methods

        /// <summary>
        /// Called once from Initialize with the new render texture so the subclass can display it;
        /// not called when the camera reference is unset.
        /// </summary>
        public abstract void ApplyTexture(RenderTexture renderTexture);

        public virtual void Dispose()
        {
            if (_dashboardCameraLoader != null)
            {
                _dashboardCameraLoader.Dispose();
                _dashboardCameraLoader.AssetLoaded -= OnDashboardCameraLoaded;
                _dashboardCameraLoader = null;
            }

            GraphicsHelper.DisposeRenderTexture(ref _renderTexture);

            _renderingCamera = null;
            _dashboardDirector = null;
            _canvas = null;
            _renderingCameraInstantiatedEvent = null;
        }

        public virtual void Initialize(DashboardDirector director)
        {
            _dashboardDirector = director;

            // With an empty asset GUID, Initialize logs and returns before the loader, canvas and
            // texture exist, leaving the component inert.
            if (_dashboardCameraReference.AssetGUID == string.Empty)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"The camera reference for this dashboard texture has not been set.");
                return;
            }

            _canvas = GetComponent<Canvas>();

            _dashboardCameraLoader = new AddressableLoader<GameObject>((string)_dashboardCameraReference.RuntimeKey);
            _dashboardCameraLoader.AssetLoaded += OnDashboardCameraLoaded;
            _dashboardCameraLoader.TryLoadAsset();

            _renderTexture = new RenderTexture((int)_renderTextureSize.x, (int)_renderTextureSize.y, (int)_renderTextureDepth, _renderTextureFormat, RenderTextureReadWrite.Default)
            {
                name = "IDashboardTexture_renderTexture"
            };

            ApplyTexture(_renderTexture);
        }

        public void OnUpdate(float deltaTime)
        {
        }

        #endregion

        private void OnDashboardCameraLoaded(GameObject loadedPrefab)
        {
            // Parented to the director, not to this component; the prefab root must carry a
            // Camera, because its target texture is set right away.
            var renderingCameraGameobject = Instantiate(loadedPrefab, _dashboardDirector.transform);
            _renderingCamera = renderingCameraGameobject.GetComponent<Camera>();
            _renderingCamera.targetTexture = _renderTexture;
            // Screen-space-camera mode makes the Canvas draw through the new camera and so into
            // the render texture.
            _canvas.renderMode = RenderMode.ScreenSpaceCamera;
            _canvas.worldCamera = _renderingCamera;
            _renderingCameraInstantiatedEvent?.Invoke(_renderingCamera);
        }

        private enum RenderTextureDepthOption
        {
            _0 = 0,
            _16 = 16,
            _24 = 24,
            _32 = 32,
        }
    }
}
