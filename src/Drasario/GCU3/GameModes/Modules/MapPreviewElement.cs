/*
 * A marker for one track on the map preview, identified by its track UniqueId, which it also
 * exposes as its IUnique id. It toggles its own visibility and passes the selected and main-race
 * states to two inspector-configured activation handlers. It can also snap a camera to its
 * Cinemachine virtual camera.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Tools;
using UnityEngine;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.GameModes.Modules
{
    using Camera = UnityEngine.Camera;
    [UseVisualElements]
    public sealed class MapPreviewElement : MonoBehaviour, IUnique
    {
        public UniqueId TrackUniqueId => _trackUniqueId;

        public UniqueId UniqueId => _trackUniqueId;

        [SerializeField, UniqueIdLinker(typeof(TrackDescription))] private UniqueId _trackUniqueId = UniqueId.Invalid;
        [SerializeField] private CinemachineVirtualCameraBase _virtualCamera = null;
        [SerializeField] private EventOnActivationHandler _selectedHandler = new EventOnActivationHandler();
        [SerializeField] private EventOnActivationHandler _mainRaceHandler = new EventOnActivationHandler();

        public void Enable(in bool enable)
        {
            gameObject.SetActive(enable);
        }

        public void SetMainRace(in bool isMainRace)
        {
            _mainRaceHandler.Activate(isMainRace);
        }

        public void Select(in bool isSelected)
        {
            _selectedHandler.Activate(isSelected);
        }

        /// <summary>
        /// Disabling both, clearing PreviousStateIsValid and then re-enabling makes Cinemachine
        /// treat the next update as a fresh start. The camera then jumps straight to this view
        /// instead of blending from the previous one.
        /// </summary>
        public void TeleportCamera(in UnityEngine.Camera camera)
        {
            _virtualCamera.enabled = false;
            camera.gameObject.SetActive(false);
            _virtualCamera.PreviousStateIsValid = false;
            _virtualCamera.enabled = true;
            camera.gameObject.SetActive(true);
        }
    }
}
