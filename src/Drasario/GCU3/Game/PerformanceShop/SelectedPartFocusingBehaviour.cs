/*
 * Focuses the close-up on the part type selected in the part workshop of the docked vehicle. Each
 * setting pairs a part type with a virtual camera. SetupCameras finds that part type's hotspot,
 * named in the catalog, anywhere under the vehicle and aims the camera at it, keyed by part type.
 * While a close-up is open, selection changes focus the bound camera, and an unbound or null
 * selection returns to the free camera.
 */
using System.Collections.Generic;

using Drasario.Common;

using Drasario.Core;
using Drasario.Core.FileSystem;

using Drasario.Racing.Catalogs;
using Drasario.Racing.Actor.VehicleActor;

using Cinemachine;

using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    [UseVisualElements] 
    public sealed class SelectedPartFocusingBehaviour : ISelectedItemFocusingBehaviour
    {
        protected override Drasario.Racing.Actor.VehicleActor.VehicleActor DockedActor => _workshop.DockedActor;

        private void Awake()
        {
            // The catalog is fetched once here and reused by SetupCameras on every close-up.
            _vehiclePartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
        }

        protected override void OnDestroy()
        {
            _vehiclePartTypeCatalog = null;

            if (_workshop != null)
            {
                // The selection handler is removed here too, in case no close-up end ran first,
                // and removing a handler that is not attached has no effect.
                _workshop.SelectedTypeChanged -= OnSelectedTypeChanged;
            }

            base.OnDestroy();
        }

        protected override void DisableAllCameras()
        {
            base.DisableAllCameras();

            foreach (var focusingSetting in _settings)
            {
                if (focusingSetting.VirtualCamera == null)
                    continue;

                focusingSetting.VirtualCamera.gameObject.SetActive(false);
                focusingSetting.VirtualCamera.enabled = false;
            }
        }

        protected override void OnCloseUpStart()
        {
            base.OnCloseUpStart();

            // The subscription comes after the base call, which binds the cameras when a vehicle
            // is docked, so handlers see a filled CorrectCameras.
            _workshop.SelectedTypeChanged += OnSelectedTypeChanged;
        }

        protected override void OnCloseUpEnd(bool forceClose)
        {
            _workshop.SelectedTypeChanged -= OnSelectedTypeChanged;

            base.OnCloseUpEnd(forceClose);
        }

        protected override void SetupCameras(Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor)
        {
            CorrectCameras.Clear();

            foreach (var settings in _settings)
            {
                var partTypeId = settings.PartType;
                var partTypeDescription = _vehiclePartTypeCatalog.GetDescription(partTypeId);
                
                var partTypeHotspot = partTypeDescription.PlayerInteractions;
                // Part types with no player interactions, or whose hotspot is missing, are logged
                // and skipped, so selecting them later falls back to the free camera.
                if (partTypeHotspot == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Camera>($"A FocusingSettings is set for part type {partTypeDescription.Name}, but this part type has no VehiclePartTypePlayerInteractions!");
                    continue;
                }

                // The search runs under the vehicle that is docked now, so bindings follow
                // whichever actor is present at each close-up.
                var transform = vehicleActor.transform.FindChildRecursively(partTypeHotspot.HotspotName);
                if (transform == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Camera>($"A FocusingSettings is set for part type {partTypeDescription.Name}, but not hotspot named {partTypeHotspot.HotspotName} could be found in current vehicle!");
                    continue;
                }

                var camera = settings.VirtualCamera;
                camera.LookAt = camera.Follow = transform;

                // The key is the part type id, the same id that OnSelectedTypeChanged reads from
                // the selected description.
                CorrectCameras[partTypeId] = camera;
            }
        }

        private void OnSelectedTypeChanged(VehiclePartTypeDescription description)
        {
            // Example: a part type bound above focuses its camera, while one whose hotspot was
            // missing finds no entry and calls SetFocusedCamera(null).
            if (description != null && CorrectCameras.TryGetValue(description.UniqueId, out var cinemachineVirtualCamera))
            {
                SetFocusedCamera(cinemachineVirtualCamera);
                return;
            }

            SetFocusedCamera(null);
        }

        [SerializeField] private PartWorkshop _workshop;
        private VehiclePartTypeCatalog _vehiclePartTypeCatalog;

        [SerializeField] private List<FocusingSettings> _settings = new List<FocusingSettings>();

        [System.Serializable]
        public class FocusingSettings
        {
            [SerializeField] [UniqueIdLinker(typeof(VehiclePartTypeDescription))] private UniqueId _partType = UniqueId.Invalid;
            [SerializeField] private CinemachineVirtualCamera _virtualCamera;

            public UniqueId PartType => _partType;
            public CinemachineVirtualCamera VirtualCamera => _virtualCamera;
        }
    }
}
