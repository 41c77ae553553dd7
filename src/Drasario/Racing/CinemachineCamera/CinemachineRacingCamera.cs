/*
 * Switches a vehicle's camera between a list of Cinemachine hotspots and their optional rear
 * views. A stack holds the selected hotspot at the bottom and, while shown, its rear view on top.
 * Only the top entry is active, and each activation raises CameraHotspotChanged with its interior
 * and rear flags. Entering and leaving the rear view also raises RearCameraHotspotToggled.
 * Initialize prepares all hotspots and shows the first one, and UpdateTransform updates every
 * hotspot each frame, whether active or not.
 */
using Drasario.Common;
using Drasario.Game.Camera;
using Drasario.Racing.Camera;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    using Camera = UnityEngine.Camera;

    public class CinemachineRacingCamera : IRacingCamera
    {
        public override Camera Camera
        {
            get
            {
                // Falls back to the main frame camera when none was set, and caches it.
                if (_camera == null)
                {
                    _camera = CameraManager.Instance.GetMainFrame().Camera;
                }
                return _camera;
            }
            set
            {
                _camera = value;
            }
        }

        [SerializeField, Space]
        private List<VehicleCinemachineHotspot> _cameraHotspots;

        private Camera _camera;
        private VehicleCinemachineHotspot _currentViewHotspot;
        public VehicleCinemachineHotspot CurrentViewHotspot => _currentViewHotspot;

        /// <summary>
        /// Capacity 2 matches the most the stack holds: a hotspot and its rear view.
        /// </summary>
        private readonly Stack<VehicleCinemachineHotspot> _hotspotStack = new Stack<VehicleCinemachineHotspot>(2);

        private int _hotspotCount;
        /// <summary>
        /// Starts at -1 so the first cycling call, SwitchToHotspotIndex(-1), selects index 0.
        /// </summary>
        private int _hotspotIndex = -1;
        private Action<bool, bool> _cameraHotspotChangedEvent;
        private Action<bool> _rearCameraHotspotToggledEvent;

        public event Action<bool, bool> CameraHotspotChanged
        {
            add
            {
                // Remove-then-add keeps one subscription per handler.
                _cameraHotspotChangedEvent -= value;
                _cameraHotspotChangedEvent += value;
            }
            remove
            {
                _cameraHotspotChangedEvent -= value;
            }
        }

        /// <summary>
        /// Invoked when switching to or from a rear hotspot
        /// MEMBERS:
        /// (( bool )isDisplayingRear)
        /// </summary>
        public event Action<bool> RearCameraHotspotToggled
        {
            add
            {
                _rearCameraHotspotToggledEvent -= value;
                _rearCameraHotspotToggledEvent += value;
            }
            remove
            {
                _rearCameraHotspotToggledEvent -= value;
            }
        }

        protected override void OnDestroy()
        {
            _camera = null;
            _currentViewHotspot = null;
            _hotspotStack.Clear();
            _cameraHotspotChangedEvent = null;
            _rearCameraHotspotToggledEvent = null;
            base.OnDestroy();
        }

        protected override void Initialize(bool restart)
        {
            base.Initialize(restart);

            // With no hotspot list, nothing is set up and nothing is displayed.
            if (_cameraHotspots == null)
            {
                return;
            }

            SetupHotspots();

            ActivateDefaultHotspot();
        }

        protected override void UpdateTransform(float deltaTime)
        {
            if (_cameraHotspots == null)
            {
                return;
            }

            foreach (VehicleCinemachineHotspot cameraHotspot in _cameraHotspots)
            {
                cameraHotspot.UpdateTransform(deltaTime);
            }
        }

        public override void ActivateDefaultHotspot()
        {
            SwitchToFirstHotspot();
        }

        public override void SwitchToFirstHotspot(bool instant = false)
        {
            SwitchToHotspotIndex(0, instant);
        }

        public override void SwitchToHotspotIndex(int index = -1, bool instant = false)
        {
            if (_hotspotCount > 0)
            {
                // -1 cycles forward with wrap-around, for example from index 2 of 3 to 0; any
                // other out-of-range index falls back to 0. With no hotspots nothing happens.
                if (index == -1)
                {
                    _hotspotIndex = (_hotspotIndex + 1) % _hotspotCount;
                }
                else if (index >= 0 && index < _hotspotCount)
                {
                    _hotspotIndex = index;
                }
                else
                {
                    _hotspotIndex = 0;
                }

                DisplayHotSpot(_hotspotIndex, instant);
            }
        }

        public override void SwitchToNextHotspot()
        {
            // Computes the next index itself and passes it as an explicit index, which gives the
            // same wrap as -1.
            _hotspotIndex = (_hotspotIndex + 1) % _hotspotCount;
            SwitchToHotspotIndex(_hotspotIndex);
        }

        public override void DisplayRearViewHotspot()
        {
            // A count of exactly one means the rear view is not already shown, so it cannot be
            // pushed twice.
            if (_currentViewHotspot.HasRearViewHotspot && _hotspotStack.Count == 1)
            {
                _currentViewHotspot.Deactivate();
                PushHotspot(_currentViewHotspot.RearViewHotspot);

                _rearCameraHotspotToggledEvent?.Invoke(true);
            }
        }

        public override void CancelCurrentHotSpot(bool instant = false)
        {
            // The bottom hotspot is never popped here, so a selected view always remains.
            if (_hotspotStack.Count > 1)
            {
                VehicleCinemachineHotspot deactivatedHotspot = _hotspotStack.Pop();
                deactivatedHotspot.Deactivate();
                ActivateTopHotspot();

                _rearCameraHotspotToggledEvent?.Invoke(false);
            }
        }

        public override void DisplayHotSpot(int hotspotIndex, bool instant = false)
        {
            // Empties the stack, deactivating any rear view too, before the new hotspot is pushed;
            // RearCameraHotspotToggled is not raised on this path.
            while (_hotspotStack.Count > 0)
            {
                VehicleCinemachineHotspot hotspot = _hotspotStack.Pop();
                hotspot.Deactivate();
            }

            _currentViewHotspot = _cameraHotspots[hotspotIndex];
            PushHotspot(_currentViewHotspot);
        }

        public override bool IsHotSpotActive(int hotSpotIndex)
        {
            // Checks only the list entry, not its rear view.
            return _cameraHotspots[hotSpotIndex].gameObject.activeInHierarchy;
        }

        private void SetupHotspots()
        {
            _hotspotStack.Clear();
            _hotspotCount = _cameraHotspots.Count;
            foreach (VehicleCinemachineHotspot hotspot in _cameraHotspots)
            {
                hotspot.Initialize(this);
                // Everything starts inactive so that only the default hotspot is activated
                // afterwards.
                hotspot.Deactivate();

                if (hotspot.HasRearViewHotspot)
                {
                    hotspot.RearViewHotspot.Initialize(this);
                    hotspot.RearViewHotspot.Deactivate();
                }
            }
        }

        private void PushHotspot(VehicleCinemachineHotspot hotspot)
        {
            _hotspotStack.Push(hotspot);
            ActivateTopHotspot();
        }

        private void ActivateTopHotspot()
        {
            // Every caller has just pushed or kept at least one entry, so Peek always finds a
            // hotspot.
            VehicleCinemachineHotspot topHotspot = _hotspotStack.Peek();
            topHotspot.Activate();

            _cameraHotspotChangedEvent?.Invoke(topHotspot.IsInteriorHotspot, topHotspot.IsRearHotspot);
        }
    }
}
