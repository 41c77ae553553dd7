/*
 * Reduces in-race camera rendering while menus cover the game, driven by menu context changes. A
 * full-screen menu disables the split-screen frame cameras, or the main frame camera if neither
 * split frame has one, and re-enables them when a later context is neither full-screen nor one
 * that keeps the previous menu visible. A pausable menu redirects every active frame camera into a
 * screen-sized render texture shown on a canvas through pooled RawImages. Update lets the cameras
 * render for a set number of frames and then switches them off, so the paused view is a frozen
 * capture. Leaving the pause sends the cameras back to the screen.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.Camera;
using Drasario.GCU3.UI;
using Drasario.Graphics;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.Camera
{
    public sealed class GCU3CameraDisablerManager : IGenericManager<GCU3CameraDisablerManager>
    {
        #region Fields
        /// <summary>
        /// Number of Update calls during which the cameras keep rendering into their textures after
        /// a pause starts, before they are switched off.
        /// </summary>
        [SerializeField] private uint _refreshFrameCount = 30;
        [SerializeField] private RawImage _rawImagePrefab;
        [SerializeField] private Canvas _renderingCanvas;

        private IFullScreenMenu _currentFullScreenMenu;
        private IPausableMenu _currentPausedMenu;
        private ComponentPool<RawImage> _rawImagePool;

        /// <summary>
        /// True while the post-pause capture is running; Update clears it once the count is
        /// reached.
        /// </summary>
        private bool _refresh;
        private uint _currentRefreshCount;


        /// <summary>
        /// Frames captured when a pause starts; Update does nothing while this is null.
        /// </summary>
        private List<CameraManagerFrame> _activeFrames;
        #endregion

        #region MonoBehaviour Implementation
        /// <summary>
        /// Unsubscribes only from managers that still exist, then disposes any capture textures
        /// still assigned to captured cameras and detaches them.
        /// </summary>
        protected override void OnDestroy()
        {
            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnMenuContextchanged;
            }

            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }

            _currentPausedMenu = null;
            _currentFullScreenMenu = null;

            if (_rawImagePool != null)
            {
                _rawImagePool.Delete();
                _rawImagePool = null;
            }

            if(_activeFrames != null)
            {
                foreach(var frame in _activeFrames)
                {
                    if (frame.Camera != null)
                    {
                        var renderTexture = frame.Camera.targetTexture;
                        GraphicsHelper.DisposeRenderTexture(ref renderTexture);
                        frame.Camera.targetTexture = null;
                    }
                }
                _activeFrames.Clear();
                _activeFrames = null;
            }

            base.OnDestroy();
        }

        protected override void Initialized()
        {
            MenuContextManager.Instance.ContextChange += OnMenuContextchanged;
            GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
            _rawImagePool = new ComponentPool<RawImage>(_rawImagePrefab);

            base.Initialized();
        }

        private void Update()
        {
            if (_activeFrames == null)
                return;

            if (_refresh)
            {
                // With the default of 30, the cameras are enabled on the calls where the count is
                // 0 through 29; on the next call they are disabled and the count is reset, so 30
                // frames are rendered into the textures.
                if(_currentRefreshCount >= _refreshFrameCount)
                {
                    _refresh = false;

                    foreach(var frame in _activeFrames)
                    {
                        frame.Camera.enabled = false;
                    }
                    _currentRefreshCount = 0;
                }
                else
                {
                    foreach (var frame in _activeFrames)
                    {
                        frame.Camera.enabled = true;
                    }
                    ++_currentRefreshCount;
                }
            }
        }
        #endregion

        #region Private Methods
        private void HanldeFullScreenMenu(MenuContext menuContext)
        {
            var handler = menuContext.Handler as IFullScreenMenu;
            if (handler != null)
            {
                _currentFullScreenMenu = handler;

                // disable main frame cameras
                bool toggle = ToggleFrameCamera(RacerView.LAYERS_BY_SPLIT[0], false);
                // The second toggle sits left of the ||, so it always runs, and the main frame
                // fallback is tried only when neither split frame had a camera to toggle.
                toggle = ToggleFrameCamera(RacerView.LAYERS_BY_SPLIT[1], false) || toggle;

                if (!toggle) // failed, try the main frame instead
                {
                    ToggleFrameCamera("Main Frame", false);
                }
            }
            else if (!(menuContext is IKeepPreviousMenuVisible || menuContext is Drasario.CoreUI.WaiterMenuContext))
            {
                // Contexts that keep the previous menu visible, and waiter contexts, leave the
                // cameras off. Any other non-full-screen context restores them once, because
                // _currentFullScreenMenu is cleared here.
                if (_currentFullScreenMenu != null)
                {
                    _currentFullScreenMenu = null;

                    // enable main frame cameras
                    bool toggle = ToggleFrameCamera(RacerView.LAYERS_BY_SPLIT[0], true);
                    toggle = ToggleFrameCamera(RacerView.LAYERS_BY_SPLIT[1], true) || toggle;

                    if (!toggle) // failed, try the main frame instead
                    {
                        ToggleFrameCamera("Main Frame", true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when there is no camera manager, no frame with that tag, or no camera on
        /// the frame; callers use the result to decide whether to fall back to the main frame.
        /// </summary>
        private bool ToggleFrameCamera(string frameTag, bool toggle)
        {
            if (!CameraManager.HasInstance)
            {
                return false;
            }

            var mainFrame = CameraManager.Instance.GetFrame(frameTag);

            if (mainFrame == null || mainFrame.Camera == null)
            {
                return false;
            }

            mainFrame.Camera.enabled = toggle;

            return true;
        }

        private void HandlePausedMenu(MenuContext menuContext)
        {
            var handler = menuContext.Handler as IPausableMenu;
            if (handler != null)
            {
                _currentPausedMenu = handler;
                if(_activeFrames == null)
                {
                    _activeFrames = new List<CameraManagerFrame>();
                }

                // When this returns false nothing is redirected, though the menu is still recorded
                // as the current paused menu.
                if (CameraManager.Instance.TryGetActiveFrames(ref _activeFrames))
                {
                    // All pooled images are returned first, so exactly one image per active frame
                    // is handed out again below.
                    _rawImagePool.ReturnInstancesToPool();
                    int count = _activeFrames.Count;
                    for(int i = 0; i < count; ++i)
                    {
                        var frameFrame = _activeFrames[i];
                        var cam = frameFrame.Camera;

                        // A texture left from an earlier pause is detached and disposed before the
                        // new one is made, so each camera holds one capture texture.
                        if(cam.targetTexture != null)
                        {
                            var previousTexture = cam.targetTexture;
                            cam.targetTexture = null;
                            GraphicsHelper.DisposeRenderTexture(ref previousTexture);
                        }

                        // Screen resolution with no depth buffer.
                        var renderTexture = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32)
                            {
                                name = "CameraDisablerRenderTexture"
                            };

                        var rawImage = _rawImagePool.GetOrCreateItem();
                        rawImage.gameObject.transform.parent = _renderingCanvas.transform;
                        rawImage.texture = renderTexture;
                        rawImage.gameObject.SetActive(true);

                        cam.targetTexture = renderTexture;
                    }

                    _currentRefreshCount = 0;
                    _refresh = true;
                    _renderingCanvas.enabled = true;
                }
            }
            else if (_currentPausedMenu != null)
            {

                // Any non-pausable context ends the pause. The textures are disposed and the
                // cameras re-enabled, since the capture may have switched them off.
                _currentPausedMenu = null;

                _renderingCanvas.enabled = false;

                // enable main frame cameras
                foreach (var frame in _activeFrames)
                {
                    var renderTexture = frame.Camera.targetTexture;
                    GraphicsHelper.DisposeRenderTexture(ref renderTexture);

                    frame.Camera.targetTexture = null;

                    frame.Camera.enabled = true;
                }
                _activeFrames.Clear();
                _activeFrames = null;
            }
        }
        #endregion

        #region Events Handlers
        private void OnMenuContextchanged(MenuContext newMenuContext)
        {
            // A null context is ignored, so neither menu state changes.
            if (newMenuContext == null)
            {
                return;
            }

            // Both handlers see every context, full-screen first, so a context that is both
            // full-screen and pausable gets both treatments.
            HanldeFullScreenMenu(newMenuContext);

            HandlePausedMenu(newMenuContext);
        }
        /// <summary>
        /// Deactivates the main frame camera's GameObject when a game mode stops, provided the
        /// manager, the frame and the camera all exist.
        /// </summary>
        private void OnGameModeStopped(IGameMode mode)
        {
            if(CameraManager.HasInstance)
            {
                CameraManagerFrame frame = CameraManager.Instance.GetMainFrame();
                if (frame != null)
                {
                    UnityEngine.Camera camera = frame.Camera;
                    if(camera != null)
                    {
                        camera.gameObject.SetActive(false);
                    }
                }
            }
        }
        #endregion
    }
}
