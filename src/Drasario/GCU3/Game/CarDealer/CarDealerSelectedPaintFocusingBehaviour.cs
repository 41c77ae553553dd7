/*
 * Drives the close-up cameras for the paint selection on the vehicle docked at a car dealer
 * station. SetupCameras maps each configured paint zone to a Cinemachine camera aimed at the
 * hotspot of its part type on the given vehicle, and stores the pairs in CorrectCameras. Between
 * OnCloseUpStart and OnCloseUpEnd, each change of the station's selected paint zone focuses the
 * mapped camera, or clears the focus when that zone has no camera. DisableAllCameras also turns
 * off the configured cameras.
 */
using System;
using System.Collections.Generic;
using Cinemachine;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.GameModes.CarDealer;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Game.CarDealer
{
    public sealed class CarDealerSelectedPaintFocusingBehaviour : ISelectedItemFocusingBehaviour
    {
        #region SUB CLASSES

        [Serializable]
        public class FocusingSettings
        {
            [SerializeField, UniqueIdLinker(typeof(VehiclePaintZone))]
            private UniqueId _paintZone = UniqueId.Invalid;
            [SerializeField, UniqueIdLinker(typeof(VehiclePartTypeDescription))]
            private UniqueId _partType = UniqueId.Invalid;
            [SerializeField]
            private CinemachineVirtualCamera _virtualCamera;

            public UniqueId PaintZone => _paintZone;
            public UniqueId PartType => _partType;
            public CinemachineVirtualCamera VirtualCamera => _virtualCamera;
        }

        #endregion

        #region PROPERTIES

        protected override VehicleActor DockedActor => _station.CurrentActor;

        #endregion

        #region METHODS

        /// <summary>
        /// Caches the part type catalog when the database manager already exists; otherwise
        /// SetupCameras fetches it later.
        /// </summary>
        private void Awake()
        {
            if (DatabaseManager.HasInstance)
            {
                _vehiclePartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            }
        }

        protected override void OnDestroy()
        {
            _vehiclePartTypeCatalog = null;

            base.OnDestroy();
        }

        protected override void DisableAllCameras()
        {
            base.DisableAllCameras();

            // Both the GameObject and the component are turned off; entries without a camera are
            // skipped.
            foreach (var setting in _settings)
            {
                if (setting.VirtualCamera != null)
                {
                    setting.VirtualCamera.gameObject.SetActive(false);
                    setting.VirtualCamera.enabled = false;
                }
            }
        }

        protected override void OnCloseUpStart()
        {
            base.OnCloseUpStart();
            
            _station.OnSelectedZoneChanged += OnSelectedTypeChanged;
        }

        /// <summary>
        /// Unsubscribing first stops selection changes from moving the focus while the base class
        /// ends the close-up.
        /// </summary>
        protected override void OnCloseUpEnd(bool forceClose)
        {
            _station.OnSelectedZoneChanged -= OnSelectedTypeChanged;
            
            base.OnCloseUpEnd(forceClose);
        }

        protected override void SetupCameras(VehicleActor vehicleActor)
        {
            // Cleared so that cameras mapped for a vehicle docked earlier are not reused.
            CorrectCameras.Clear();

            if (_vehiclePartTypeCatalog == null)
            {
                _vehiclePartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            }

            foreach (var setting in _settings)
            {
                UniqueId partType = setting.PartType;
                var vehiclePartTypeDescription = _vehiclePartTypeCatalog.GetDescription(partType);
                var playerInteractions = vehiclePartTypeDescription.PlayerInteractions;
                // A setting whose part type has no player interactions, or whose hotspot is
                // missing on this vehicle, is logged and skipped; its paint zone gets no camera,
                // and selecting that zone clears the focus.
                if (playerInteractions == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Camera>($"A {nameof(FocusingSettings)} is set for part type {vehiclePartTypeDescription.Name}, but this part type has no VehiclePartTypePlayerInteractions!");
                    continue;
                }

                Transform focusPoint = vehicleActor.transform.FindChildRecursively(playerInteractions.HotspotName, true);
                if (focusPoint == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Camera>($"A {nameof(FocusingSettings)} is set for part type {vehiclePartTypeDescription.Name}, but not hotspot named {playerInteractions.HotspotName} could be found in current vehicle!");
                    continue;
                }

                CinemachineVirtualCamera cinemachineVirtualCamera = setting.VirtualCamera;
                cinemachineVirtualCamera.LookAt = focusPoint;
                cinemachineVirtualCamera.Follow = focusPoint;
                // Keyed by paint zone; when two settings share a zone, the later one in _settings
                // replaces the earlier.
                CorrectCameras[setting.PaintZone] = cinemachineVirtualCamera;
            }
        }

        private void OnSelectedTypeChanged(VehiclePaintZone description)
        {
            // A null zone, or one with no mapped camera, passes null and drops the focused camera.
            if (description != null && CorrectCameras.TryGetValue(description.UniqueId, out var cinemachineVirtualCamera))
            {
                SetFocusedCamera(cinemachineVirtualCamera);
            }
            else
            {
                SetFocusedCamera(null);
            }
        }

        #endregion

        #region FIELDS

        /// <summary>
        /// Station whose docked vehicle is the close-up target and whose selected-zone changes
        /// drive the focus.
        /// </summary>
        [SerializeField]
        private CarDealerStation _station;

        [SerializeField]
        private List<FocusingSettings> _settings = new List<FocusingSettings>();

        private VehiclePartTypeCatalog _vehiclePartTypeCatalog;

        #endregion

    }
}
