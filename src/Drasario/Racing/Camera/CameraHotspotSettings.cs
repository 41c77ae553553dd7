/*
 * Stores one camera hotspot's tuning as a ScriptableObject asset. It holds a base position offset,
 * look-at point and field of view, easing for transitions, a list of camera components, behaviour
 * flags, road-normal smoothing, an optional nested rear-view mirror asset and per-vehicle position
 * overrides. Every value is set in the inspector through serialized private fields and read
 * through expression-bodied properties. TryGetVehicleOverride matches a vehicle's unique id
 * against the override list.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    [UseVisualElements]
    public class CameraHotspotSettings : ScriptableObject
    {
        public UnityEngine.Vector3 BasePositionOffset => _basePositionOffset;
        public UnityEngine.Vector3 BaseLookAt => _baseLookAt;
        public float BaseFov => _baseFov;
        public CameraHotspotType HotspotType => _hotspotType;
        public float EasingDuration => _easingDuration;
        public AnimationCurve EasingCurve => _easingCurve;
        public List<IRacingCameraComponent> RacingCameraComponents => _racingCameraComponents;
        public bool IgnoreTargetFrameRotation => _ignoreTargetFrameRotation; 
        public bool LookAtAsRotation => _lookAtAsRotation;
        public float RoadNormalSmoothTime => _roadNormalSmoothTime;
        public AnimationCurve SmoothBySpeedCurve => _smoothBySpeedCurve;
        public CameraHotspotSettings RearViewMirrorSetting => _rearViewMirrorSetting;
        
        #region Private Serializable Attributes

        [Header("Hotspot selection")]

        [SerializeField]
        private CameraHotspotType _hotspotType;

        [Header("Base settings")] 
        
        [SerializeField]
        private UnityEngine.Vector3 _basePositionOffset = UnityEngine.Vector3.zero;
        
        [SerializeField]
        private UnityEngine.Vector3 _baseLookAt = UnityEngine.Vector3.zero;
        
        [SerializeField]
        private float _baseFov = 50;

        /// <summary>
        /// The default easing curve rises smoothly from value 0 at time 0 to value 1 at time 1, so
        /// it maps 0..1 progress onto 0..1. _easingDuration defaults to 0 and has to be set in the
        /// asset.
        /// </summary>
        [Header("Easing")]
        
        [SerializeField]
        private AnimationCurve _easingCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        
        [SerializeField]
        private float _easingDuration;
        
        [Header("Camera Components")]
        
        [SerializeField]
        private List<IRacingCameraComponent> _racingCameraComponents;
        
        [Header("Hotspot Behaviour")]
        
        [SerializeField]
        private bool _ignoreTargetFrameRotation;
        
        [SerializeField]
        private bool _lookAtAsRotation;
        
        [SerializeField]
        [Tooltip("Smooth duration")]
        private float _roadNormalSmoothTime = 0.3f;
        
        /// <summary>
        /// Both default keys have value 1, at times 0 and 300, so the curve returns 1 anywhere in
        /// that range; evaluating at 150, for example, gives 1.
        /// </summary>
        [SerializeField]
        [Tooltip("Smooth by speed")]
        private AnimationCurve _smoothBySpeedCurve = AnimationCurve.EaseInOut(0f, 1f, 300f, 1f);
        
        /// <summary>
        /// Refers to another asset of this same type, so hotspot settings can nest; it stays null
        /// until one is assigned.
        /// </summary>
        [Header("Rear-View Mirror")]
        
        [SerializeField]
        private CameraHotspotSettings _rearViewMirrorSetting;
        
        /// <summary>
        /// Reached only through TryGetVehicleOverride; no property exposes the list itself.
        /// </summary>
        [Header("Vehicle Override")]
        
        [SerializeField]
        private List<CameraHotspotSettingsVehicleOverride> _vehicleOverrideList;
        
        #endregion

        #region Public Methods
        
        /// <summary>
        /// Uses List.Find, which returns the first entry whose id equals the vehicle's UniqueId, or
        /// null when nothing matches. In that case settingsOverride is null and the method returns
        /// false. If two entries name the same vehicle, only the first is ever found.
        /// </summary>
        public bool TryGetVehicleOverride(VehicleDescription vehicleDescription,
            out CameraHotspotSettingsVehicleOverride settingsOverride)
        {
            var found = _vehicleOverrideList.Find(item => item.VehicleDescription == vehicleDescription.UniqueId);
            settingsOverride = found;
            return found != null;
        }

        #endregion
    }

    [Serializable]
    [UseVisualElements]
    public class CameraHotspotSettingsVehicleOverride
    {
        public UniqueId VehicleDescription => _vehicleDescription;
        public UnityEngine.Vector3 OverridePositionOffset => _overridePositionOffset;
        
        #region Private Serializable Attributes

        /// <summary>
        /// Starts at UniqueId.Invalid until a VehicleDescription is linked through the attribute in
        /// the inspector.
        /// </summary>
        [UniqueIdLinker(typeof(VehicleDescription))]
        [SerializeField]
        private UniqueId _vehicleDescription = UniqueId.Invalid;
        
        [SerializeField]
        private UnityEngine.Vector3 _overridePositionOffset = UnityEngine.Vector3.zero;
        
        #endregion
    }
}
