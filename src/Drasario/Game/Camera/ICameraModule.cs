/*
 * Base MonoBehaviour for camera modules that add themselves by tag to a frame of the CameraManager
 * singleton and remember that tag for unregistering. A module's shown state is its root object's
 * active flag, which falls back to the module's own GameObject the first time EnableModule or
 * DisableModule runs; frames call these when switching modules and toggle the component's enabled
 * flag when the frame itself is enabled or disabled.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Game.Camera
{
    public abstract class ICameraModule : MonoBehaviour
    {
        [Tooltip("will be the gameObject by default, specify if you want to override Root object")]
        [SerializeField] protected GameObject _rootObject = null;
        /// <summary>
        /// False while _rootObject is still unassigned, even if the GameObject is active, until
        /// EnableModule or DisableModule fills it in.
        /// </summary>
        public bool IsEnabled => _rootObject != null && _rootObject.activeSelf;

        string _frameTag = string.Empty;

        #region PUBLIC_METHODS

        public virtual void RegisterCameraModule(string frameTag = CameraManager.MAIN_FRAME_TAG, bool createIfNew = false)
        {
            if (CameraManager.HasInstance)
            {
                // The tag is stored before the frame lookup, so it is kept even when adding fails.
                _frameTag = frameTag;

                CameraManagerFrame frame = CameraManager.Instance.GetFrame(frameTag, createIfNew);

                if (frame != null)
                {
                    // Fails when this module is already in the frame's list.
                    if (!frame.TryAddCameraModule(this))
                    {
                        IDrasarioLogger.LogError<GameTags>($"Can't add the module of type {GetType().Name} to the frame {frameTag}");
                        return;
                    }
                }
                else
                {
                    IDrasarioLogger.LogError<GameTags>($"No camera frame {frameTag} to add the module of type {GetType().Name}");
                    return;
                }
            }
            else
            {
                IDrasarioLogger.LogError<GameTags>($"No camera manager found");
            }
        }

        public virtual void UnregisterCameraModule()
        {
            if (CameraManager.HasInstance)
            {
                // Never creates a frame; if the frame was disposed since registration, only the
                // error is logged.
                CameraManagerFrame frame = CameraManager.Instance.GetFrame(_frameTag);

                if (frame != null)
                {
                    frame.TrySetCamera(null);
                    if (!frame.TryRemoveCameraModule(this))
                    {
                        IDrasarioLogger.LogError<GameTags>($"Can't remove the module of type {GetType().Name} to the frame {_frameTag}");
                    }
                }
                else
                {
                    IDrasarioLogger.LogError<GameTags>($"No camera frame {_frameTag} to remove the module of type {GetType().Name}");
                }
            }

            // Cleared in every case, including when no manager exists, so a later unregister looks
            // up the empty tag.
            _frameTag = string.Empty;
        }

        public virtual void EnableModule()
        {
            if (_rootObject == null)
            {
                _rootObject = gameObject;
            }

            _rootObject.SetActive(true);
        }

        public virtual void DisableModule()
        {
            if (_rootObject == null)
            {
                _rootObject = gameObject;
            }

            _rootObject.SetActive(false);
        }

        public bool TryGetCameraFrame(string frameTag, bool createIfNew, out CameraManagerFrame cameraFrame)
        {
            if (CameraManager.HasInstance)
            {
                cameraFrame = CameraManager.Instance.GetFrame(frameTag, createIfNew);
                // With createIfNew false a missing tag gives false and a null frame.
                return cameraFrame != null;
            }

            cameraFrame = null;
            return false;
        }
        #endregion
    }
}
