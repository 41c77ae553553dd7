/*
 * Focuses the close-up on the vehicle part tied to the paint zone selected in the paint workshop.
 * Each setting links a paint zone to a part type and a virtual camera. SetupCameras aims that
 * camera at the hotspot the part type names in the docked vehicle and keys the camera by paint
 * zone. While a close-up is open, selection changes focus the bound camera, and any other
 * selection, including null, returns to the free close-up camera.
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
    public sealed class SelectedPaintFocusingBehaviour : ISelectedItemFocusingBehaviour
    {
        protected override Drasario.Racing.Actor.VehicleActor.VehicleActor DockedActor => _workshop.DockedActor;

        private void Awake()
        {
            // The catalog is fetched once here and reused by every SetupCameras call.
            _vehiclePartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
        }

        protected override void OnDestroy()
        {
            _vehiclePartTypeCatalog = null;

            base.OnDestroy();
        }

        protected override void DisableAllCameras()
        {
            base.DisableAllCameras();

            // Every configured camera is hidden, not only the focused one, so cameras bound in an
            // earlier close-up stay off.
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
                // The hotspot comes from the part type while the key below is the paint zone, so
                // settings with different zones can aim at the same hotspot.
                var partTypeDescription = _vehiclePartTypeCatalog.GetDescription(partTypeId);

                var partTypeHotspot = partTypeDescription.PlayerInteractions;
                if (partTypeHotspot == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Camera>($"A FocusingSettings is set for part type {partTypeDescription.Name}, but this part type has no VehiclePartTypePlayerInteractions!");
                    continue;
                }

                var transform = vehicleActor.transform.FindChildRecursively(partTypeHotspot.HotspotName);
                if (transform == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Camera>($"A FocusingSettings is set for part type {partTypeDescription.Name}, but not hotspot named {partTypeHotspot.HotspotName} could be found in current vehicle!");
                    continue;
                }

                var camera = settings.VirtualCamera;
                // LookAt and Follow both target the hotspot, so the camera follows and frames the
                // same transform.
                camera.LookAt = camera.Follow = transform;

                // A later setting with the same paint zone overwrites an earlier one.
                CorrectCameras[settings.PaintZone] = camera;
            }
        }

        private void OnSelectedTypeChanged(VehiclePaintZone description)
        {
            if (description != null && CorrectCameras.TryGetValue(description.UniqueId, out var cinemachineVirtualCamera))
            {
                SetFocusedCamera(cinemachineVirtualCamera);
                return;
            }

            // Unbound zones and null both fall back to the free close-up camera.
            SetFocusedCamera(null);
        }

        [SerializeField] private PaintWorkshop _workshop;
        private VehiclePartTypeCatalog _vehiclePartTypeCatalog;

        [SerializeField] private List<FocusingSettings> _settings = new List<FocusingSettings>();

        [System.Serializable]
        public class FocusingSettings
        {
            [SerializeField] [UniqueIdLinker(typeof(VehiclePaintZone))] private UniqueId _paintZone = UniqueId.Invalid;
            [SerializeField] [UniqueIdLinker(typeof(VehiclePartTypeDescription))] private UniqueId _partType = UniqueId.Invalid;
            [SerializeField] private CinemachineVirtualCamera _virtualCamera;

            public UniqueId PaintZone => _paintZone;
            public UniqueId PartType => _partType;
            public CinemachineVirtualCamera VirtualCamera => _virtualCamera;
        }
    }
}
