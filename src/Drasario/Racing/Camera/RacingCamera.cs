/*
 * Drives a racing camera that sits relative to a chosen point on the target vehicle, the hotspot.
 * A list of hotspot settings is picked by index or cycled, and DisplayHotSpot records the previous
 * and new setting, resolves the hotspot transform from a table built at Initialize, and either
 * snaps the current offset, look-at and FOV or restarts an ease that UpdateInternal advances each
 * frame. LateUpdateInternal then builds a camera state from those current values, lets each
 * enabled component of the active setting adjust it, and writes position, rotation and FOV to the
 * camera. The chosen index is saved in PlayerPrefs and read back on the next Initialize.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Vehicle.DOTS;
using UnityEngine;

namespace Drasario.Racing.Camera
{
[ExecuteInEditMode]
public sealed class RacingCamera : IRacingCamera
{
    [SerializeField]
    private List<CameraHotspotSettings> _hotspotSettings;

    /// <summary>
    /// Fetches the Camera component on the same GameObject the first time it is read while the
    /// backing field is null; the setter replaces it.
    /// </summary>
    public override UnityEngine.Camera Camera {
        get
        {
            if (_camera is null)
            {
                _camera = GetComponent<UnityEngine.Camera>();
            }
            return _camera;
        }
        set
        {
            _camera = value;
        }
    }
    public CameraHotspotSettings CurrentHotspotSetting => _hotspotSetting;
    
    public System.Collections.Generic.List<CameraHotspotSettings> HotspotSettings => _hotspotSettings;

    
    #region Methods
    
    /// <summary>
    /// Index -1 steps forward with wrap: with 3 settings and _hotspotIndex 2, (2 + 1) % 3 gives 0;
    /// from the initial -1 it gives 0. Any other out-of-range index falls back to 0. With an empty
    /// list nothing is shown and nothing is saved.
    /// </summary>
    public override void SwitchToHotspotIndex(int index = -1, bool instant = false)
    {
        if (HotspotSettings.Count > 0)
        {
            if (index == -1)
            {
                _hotspotIndex = (_hotspotIndex + 1) % HotspotSettings.Count;
            }
            else if (index >= 0 && index < HotspotSettings.Count)
            {
                _hotspotIndex = index;
            }
            else
            {
                _hotspotIndex = 0;
            }
       
            var hotSpotSettings = HotspotSettings[_hotspotIndex];
            DisplayHotSpot(hotSpotSettings, instant);
            // SwitchToFirstHotspot reads this key back, so the last choice is restored on the next
            // Initialize.
            PlayerPrefs.SetInt(RACING_CAM_INDEX_KEY, _hotspotIndex);
        }
    }

    public override void ActivateDefaultHotspot()
    {
        SwitchToFirstHotspot();
    }

    /// <summary>
    /// PlayerPrefs.GetInt returns 0 when the key is absent, so a first run starts at hotspot 0; a
    /// negative stored value is clamped here, and one past the list end is reset to 0 by
    /// SwitchToHotspotIndex.
    /// </summary>
    public override void SwitchToFirstHotspot(bool instant = false)
    {
        var index = PlayerPrefs.GetInt(RACING_CAM_INDEX_KEY);
        if (index < 0)
        {
            index = 0;
        }
        SwitchToHotspotIndex(index, instant);
    }

    /// <summary>
    /// The index is advanced here and passed explicitly, so SwitchToHotspotIndex takes its in-range
    /// branch rather than stepping again.
    /// </summary>
    public override void SwitchToNextHotspot()
    {
        if (HotspotSettings == null || HotspotSettings.Count == 0)
        {
            return;
        }

        _hotspotIndex = (_hotspotIndex + 1) % HotspotSettings.Count;

        SwitchToHotspotIndex(_hotspotIndex);
    }
    
    /// <summary>
    /// Shows the active setting's rear-view setting without changing _hotspotIndex, so
    /// CancelCurrentHotSpot can return to the indexed hotspot; the ease, if any, starts from the
    /// setting being left.
    /// </summary>
    public override void DisplayRearViewHotspot()
    {
        if (_hotspotSetting == null )
        {
            return;
        }

        CameraHotspotSettings rearViewSetting = _hotspotSetting.RearViewMirrorSetting;

        if(rearViewSetting == null)
        {
            return;
        }

        DisplayHotSpot(rearViewSetting);
    }

    /// <summary>
    /// Redisplays the setting at _hotspotIndex, undoing a rear view or a setting shown directly by
    /// DisplayHotSpot. If no hotspot was chosen yet (-1), this steps to index 0.
    /// </summary>
    public override void CancelCurrentHotSpot(bool instant = false)
    {
        SwitchToHotspotIndex(_hotspotIndex, instant);
    }

    /// <summary>
    /// Order matters: the previous setting is kept before overwriting so LerpToCurrentSettings can
    /// blend from it, and the hotspot transform is resolved before any snap or ease so
    /// UpdateTransform measures offsets from the new root. Setting _easeTime to 0 hands the blend
    /// to UpdateInternal; a zero duration or instant sets the values at once. The event fires in
    /// both cases.
    /// </summary>
    public void DisplayHotSpot(CameraHotspotSettings hotSpotSettings, bool instant = false)
    {
        _previousHotspotSetting = _hotspotSetting;
        _hotspotSetting = hotSpotSettings;
        foreach (IRacingCameraComponent cameraComponent in _hotspotSetting.RacingCameraComponents)
        {
            cameraComponent.OnHotspotChanged();
        }

        FindHotspotTransform(_hotspotSetting.HotspotType);

        if (_hotspotSetting.EasingDuration > 0.0f && !instant)
        {
            _easeTime = 0.0f;
        }
        else
        {
            ApplyCurrentSettings();
        }

        // Subscribers receive the newly active setting, only when Common.Utils.IsActionValid
        // returns true for the delegate.
        if (Common.Utils.IsActionValid<CameraHotspotSettings>(ref _changeHotspotSettingEvent))
        {
            _changeHotspotSettingEvent.Invoke(_hotspotSetting);
        }
    }
    
    /// <summary>
    /// Out-of-range indices are ignored; unlike SwitchToHotspotIndex, this neither changes
    /// _hotspotIndex nor writes PlayerPrefs.
    /// </summary>
    public override void DisplayHotSpot(int hotspotIndex, bool instant = false)
    {
        if (hotspotIndex < 0 || hotspotIndex >= _hotspotSettings.Count)
        {
            return;
        }

        DisplayHotSpot(_hotspotSettings[hotspotIndex], instant);
    }
    
    /// <summary>
    /// True only while that exact setting is displayed; while its rear view is shown this returns
    /// false.
    /// </summary>
    public override bool IsHotSpotActive(int hotspotIndex)
    {
        if (hotspotIndex < 0 || hotspotIndex >= _hotspotSettings.Count)
        {
            return false;
        }

        return _hotspotSettings[hotspotIndex] == _hotspotSetting;
    }

    /// <summary>
    /// _easeTime runs from 0 to 1 as a fraction of EasingDuration: with 0.5 s and 60 fps, each
    /// frame adds about 0.033, reaching 1 after 30 frames, where it is clamped so the last blend
    /// lands exactly on the target values.
    /// </summary>
    protected override void UpdateInternal()
    {
        base.UpdateInternal();
        if (_easeTime < 1.0f && _hotspotSetting.EasingDuration > 0.0f)
        {
            _easeTime += Time.deltaTime / _hotspotSetting.EasingDuration;
            if (_easeTime > 1.0f)
            {
                _easeTime = 1.0f;
            }

            LerpToCurrentSettings(_easeTime);
        }
    }

    /// <summary>
    /// Runs in LateUpdate, after the vehicle has moved this frame, and only once a target vehicle
    /// exists.
    /// </summary>
    protected override void LateUpdateInternal()
    {
        base.LateUpdateInternal();

        if (TargetVehicleActor != null)
        {
             UpdateTransform(Time.deltaTime);
        }
    }
    
    protected override void OnRewindStarted()
    {
        base.OnRewindStarted();
        // While set, UpdateTransform skips every camera component.
        _isRewinding = true;
    }

    protected override void OnRewindStopped()
    {
        _isRewinding = false;
        base.OnRewindStopped();
    }

    #endregion
    /// <summary>
    /// Snaps the current values straight to the setting's targets when no ease runs.
    /// </summary>
    private void ApplyCurrentSettings()
    {
        if (_hotspotSetting == null)
        {
            return;
        }

        _currentLookAt = _hotspotSetting.BaseLookAt;
        _currentFov = _hotspotSetting.BaseFov;
        _currentPositionOffset = GetPositionOffset(_hotspotSetting);
    }

    /// <summary>
    /// Easing blends the position offsets including any vehicle override. Look-at and FOV blend
    /// the base values.
    /// </summary>
    private void LerpToCurrentSettings(float time)
    {
        // The curve remaps linear progress: a curve returning 0.25 at time 0.5 has covered only a
        // quarter of the blend halfway through the duration.
        float curveTime = _hotspotSetting.EasingCurve.Evaluate(time);

        // On the first display there is no previous setting, so blending from itself holds the
        // values at the target.
        if (_previousHotspotSetting is null)
        {
            _previousHotspotSetting = _hotspotSetting;
        }

        _currentPositionOffset = Vector3.Lerp(GetPositionOffset(_previousHotspotSetting),
            GetPositionOffset(_hotspotSetting), curveTime);
        _currentLookAt = Vector3.Lerp(_previousHotspotSetting.BaseLookAt, _hotspotSetting.BaseLookAt, curveTime);
        _currentFov = Mathf.Lerp(_previousHotspotSetting.BaseFov, _hotspotSetting.BaseFov, curveTime);
    }

    /// <summary>
    /// A per-vehicle override, found by the target vehicle's description, replaces the base offset
    /// whole; this needs TargetVehicleActor to be set.
    /// </summary>
    private Vector3 GetPositionOffset(CameraHotspotSettings setting)
    {
        if (setting.TryGetVehicleOverride(TargetVehicleActor.VehicleModel.VehicleDescription,
                out var overrideItem))
        {
            return overrideItem.OverridePositionOffset;
        }
        return setting.BasePositionOffset;
    }

    /// <summary>
    /// Hotspot roots must exist before ActivateDefaultHotspot, since DisplayHotSpot resolves its
    /// transform from them, and components are initialized before their first OnHotspotChanged.
    /// </summary>
    protected override void Initialize(bool restart)
    {
        base.Initialize(restart);

        InitializeHotspotRoots();
        InitializeCameraComponents();
        ActivateDefaultHotspot();
    }

    protected override void OnDestroy()
    {
        // Components are disposed while HotspotSettings still references them; the other
        // references are dropped before base cleanup.
        UnInitializeCameraComponents();

        _hotspotSetting = null;
        _previousHotspotSetting = null;
        _hotspotTransform = null;
        _hotspotRootNames?.Clear();
        _hotspotRootNames = null;

        _hotspotRootTransforms?.Clear();
        _hotspotRootTransforms = null;
        _camera = null;
        base.OnDestroy();
    }

    /// <summary>
    /// Builds one transform per hotspot type by searching under TargetTransform. A name with no
    /// match stores null, which FindHotspotTransform later replaces with TargetTransform and a
    /// warning. A fresh dictionary each call keeps Add from failing on a repeated Initialize.
    /// </summary>
    private void InitializeHotspotRoots()
    {
        _hotspotRootTransforms = new Dictionary<CameraHotspotType, Transform>();
        Transform foundTransform = null;
        foreach (var keyValuePair in _hotspotRootNames)
        {
            if (string.IsNullOrEmpty(keyValuePair.Value))
            {
                //fallback, no child transorm means that hotspot is on the model root
                foundTransform = TargetTransform;
            }
            else
            {
                foundTransform = FindRootRecursive(TargetTransform, keyValuePair.Value);
            }

            _hotspotRootTransforms.Add(keyValuePair.Key, foundTransform);
        }
    }

    /// <summary>
    /// Each setting's components and its rear-view components receive the same state, racer,
    /// vehicle and camera transform, so rear-view components are ready before
    /// DisplayRearViewHotspot uses them; null entries are skipped.
    /// </summary>
    private void InitializeCameraComponents()
    {
        foreach (var cameraSetting in HotspotSettings)
        {
            foreach (var cameraComponent in cameraSetting.RacingCameraComponents)
            {
                cameraComponent?.Initialize(CameraState, TargetRacer, TargetVehicleActor, CameraTransform);
            }

            // The bool test of the setting skips a missing rear-view setting.
            if (cameraSetting.RearViewMirrorSetting)
            {
                foreach (var cameraComponent in cameraSetting.RearViewMirrorSetting.RacingCameraComponents)
                {
                    cameraComponent?.Initialize(CameraState, TargetRacer, TargetVehicleActor, CameraTransform);
                }
            }
        }
    }

    private void UnInitializeCameraComponents()
    {
        foreach (var cameraSetting in HotspotSettings)
        {
            foreach (var cameraComponent in cameraSetting.RacingCameraComponents)
            {
                cameraComponent?.Dispose();
            }

            if (cameraSetting.RearViewMirrorSetting)
            {
                foreach (var cameraComponent in cameraSetting.RearViewMirrorSetting.RacingCameraComponents)
                {
                    cameraComponent?.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Position and look-at are the hotspot position plus offset components along right, up and
    /// forward: offset (0, 1.5, -4) puts the camera 1.5 units along up and 4 units back along
    /// forward.
    /// </summary>
    protected override void UpdateTransform(float deltaTime)
    {
        if (TargetTransform == null || _hotspotSetting == null)
        {
            return;
        }

        // Default values
        Vector3 carWorldUp = _hotspotTransform.up;
        Vector3 carWorldRight = _hotspotTransform.right;
        Vector3 carWorldForward = _hotspotTransform.forward;

        // Replaces the car's own tilt with a road normal smoothed from the contact normals of
        // wheels 0 and 1; while airborne, the last grounded normal is held.
        if (_hotspotSetting.IgnoreTargetFrameRotation)
        {
            if (!TargetVehicleActor.DynamicsModule.Dynamics.IsInTheAir)
            {
                _nativeWheelFL        = TargetVehicleActor.DynamicsModule.Dynamics.GetNativeWheel(0);
                _nativeWheelFR        = TargetVehicleActor.DynamicsModule.Dynamics.GetNativeWheel(1);
                float longitudinalVelocity = TargetVehicleActor.DynamicsModule.Dynamics.LongitudinalVelocity;
                Vector3 targetNormal = _nativeWheelFL.ContactNormal + _nativeWheelFR.ContactNormal;
           
                // Smoothing time scales with speed: a curve value of 0.5 at the current
                // longitudinal velocity and a RoadNormalSmoothTime of 0.2 give 0.1 s.
                float smoothTime = _hotspotSetting.SmoothBySpeedCurve.Evaluate(longitudinalVelocity) * _hotspotSetting.RoadNormalSmoothTime;
                _currentContactNormal = Vector3.SmoothDamp(
                    _currentContactNormal,
                    targetNormal.normalized,
                    ref _currentDampingVelocity,
                    smoothTime);
            }
           
            // Up follows the smoothed road normal. Right and forward are flattened onto the
            // smoothed road plane and renormalised, so a tilted car keeps full-length offsets.
            carWorldUp       = _currentContactNormal.normalized;
            carWorldRight    = Vector3.ProjectOnPlane(carWorldRight,   _currentContactNormal).normalized;
            carWorldForward  = Vector3.ProjectOnPlane(carWorldForward, _currentContactNormal).normalized;
        }
        
        Vector3 desiredPosition = _hotspotTransform.position
                                  + carWorldRight * _currentPositionOffset.x
                                  + carWorldUp    * _currentPositionOffset.y
                                  + carWorldForward * _currentPositionOffset.z;
            
        Vector3 lookAtPosition = _hotspotTransform.position
                                     + carWorldRight * _currentLookAt.x
                                     + carWorldUp    * _currentLookAt.y
                                     + carWorldForward * _currentLookAt.z;
        
        // Holds the computed position, look-at and FOV, with Vector3.zero and two identity
        // rotations in the other slots; components edit it in place through ref.
        RacingCameraState newState = new RacingCameraState(
            desiredPosition,
            Vector3.zero,
            TargetTransform,
            Quaternion.identity,
            Quaternion.identity,
            _currentFov,
            lookAtPosition);

        // During rewind the camera follows the plain hotspot frame.
        if (!_isRewinding)
        {
            for (int i = 0; i < _hotspotSetting.RacingCameraComponents.Count; ++i)
            {
                var comp = _hotspotSetting.RacingCameraComponents[i];
                if(comp == null || !comp.IsEnabled) continue;
                comp.UpdateCameraState(deltaTime, ref newState);
            }
        }

        CameraTransform.position = newState.CorrectedPosition;
        // By default the camera looks at the look-at point, that rotation is kept as
        // RawOrientation, and CorrectedOrientation then replaces it. With LookAtAsRotation, a look
        // rotation from the hotspot toward the look-at point, using the hotspot's up, is
        // multiplied by CorrectedOrientation.
        if (!_hotspotSetting.LookAtAsRotation)
        {
            CameraTransform.LookAt(newState.LookAt);
            newState.RawOrientation = CameraTransform.rotation;
            CameraTransform.rotation = newState.CorrectedOrientation;
        }
        else
        {
            var lookRot = Quaternion.LookRotation(newState.LookAt - _hotspotTransform.position,
                _hotspotTransform.up);
            CameraTransform.rotation = lookRot * newState.CorrectedOrientation;
            newState.RawOrientation = CameraTransform.rotation;
        }

        Camera.fieldOfView = newState.Fov;
        CameraState = newState;
    }

    /// <summary>
    /// Falls back to the target root with a warning when the type has no entry or its named child
    /// was not found.
    /// </summary>
    private void FindHotspotTransform(CameraHotspotType hotspotType)
    {
        _hotspotRootTransforms.TryGetValue(hotspotType, out _hotspotTransform);

        if (_hotspotTransform == null)
        {
            IDrasarioLogger.LogWarning<RacingTags.Camera>(GetType().Name, "Hotspot transform not found", null);
            _hotspotTransform = TargetTransform;
        }
    }
    
    
    /// <summary>
    /// Depth-first: a match deeper under an earlier child wins over a later sibling. The root
    /// itself is not checked, and null means no descendant has the name.
    /// </summary>
    private Transform FindRootRecursive(Transform root, string hotspotName)
    {
        foreach (Transform child in root)
        {
            if (child.name == hotspotName)
                return child;

            Transform result = FindRootRecursive(child, hotspotName);
            if (result != null)
                return result;
        }
        return null; // Not found
    }
    
    #region Fields

    private UnityEngine.Camera _camera;

    /// <summary>
    /// -1 means no hotspot chosen yet.
    /// </summary>
    private int _hotspotIndex = -1;
    private CameraHotspotSettings _hotspotSetting;
    private CameraHotspotSettings _previousHotspotSetting;
    private Transform _hotspotTransform;
    private NativeWheel _nativeWheelFL;
    private NativeWheel _nativeWheelFR; 
    /// <summary>
    /// Starts as world up, so the first grounded frame smooths from flat ground.
    /// </summary>
    private Vector3 _currentContactNormal = Vector3.up;
    private Vector3 _currentDampingVelocity = Vector3.zero;

    private Vector3 _currentPositionOffset = Vector3.zero;
    private Vector3 _currentLookAt = Vector3.zero;
    private float _currentFov = 50f;
    
    /// <summary>
    /// 1 means no ease in progress; DisplayHotSpot sets 0 to start one.
    /// </summary>
    private float _easeTime = 1f;
    private bool _isRewinding;

    private string RACING_CAM_INDEX_KEY = "RacingCamIndex";

    /// <summary>
    /// Child names searched under the target per hotspot type; null maps Frame to the target root
    /// itself.
    /// </summary>
    private Dictionary<CameraHotspotType, string> _hotspotRootNames = new Dictionary<CameraHotspotType, string>
    {
        { CameraHotspotType.Frame     , null },
        { CameraHotspotType.Body      , "H_Body" },
        { CameraHotspotType.FrontBumper, "H_FrontBumper" },
        { CameraHotspotType.FrontHood , "H_FrontHood" },
        { CameraHotspotType.RearHood  , "H_RearHood" },
        { CameraHotspotType.RearBumper, "H_RearBumper" },
        { CameraHotspotType.Internal, "H_Internal" }
    };

    private Dictionary<CameraHotspotType, UnityEngine.Transform> _hotspotRootTransforms = new Dictionary<CameraHotspotType, UnityEngine.Transform>();

    #endregion
    
    #region Events

    private System.Action<CameraHotspotSettings> _changeHotspotSettingEvent;

    /// <summary>
    /// Add removes the handler first, so subscribing it twice leaves one subscription.
    /// </summary>
    public event System.Action<CameraHotspotSettings> ChangeHotspotSettingEvent {
        add {
            _changeHotspotSettingEvent -= value; 
            _changeHotspotSettingEvent += value;
        }
        remove {
            _changeHotspotSettingEvent -= value;
        }
    }

    #endregion

    
}
}
