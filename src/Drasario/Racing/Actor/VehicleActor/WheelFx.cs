/*
 * Drives the visual effects of one vehicle wheel: ground particles, drift particles and skidmark
 * trails. Each UpdateFx call reads the wheel's native physics state from Dynamics, switches
 * particle systems when the ground material GUID changes, plays or stops them from contact and a
 * computed drift coefficient, and adds a skidmark point. Particle systems are created lazily per
 * material through the owner's instanciator, parented under hotspot transforms found in the wheel
 * hierarchy, and cached per GUID for reuse. OnDestroyFx destroys the cached instances and the
 * skidmark renderers and sets the owner and dictionaries to null, so updates must stop after it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Vehicle.DOTS;
using Drasario.Vehicle;
using Drasario.Racing.Vehicle.Rendering;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class WheelFx
    {
        #region Constants
        /// <summary>
        /// These child names are searched recursively under the wheel transform to find where
        /// ground effects and skidmarks, and drift effects, are attached.
        /// </summary>
        private const string GROUND_FX_HOTSPOT_NAME = "H_Fx_TireTouch";
        private const string DRIFT_FX_HOTSPOT_NAME = "H_Fx_RotorCenter";
        /// <summary>
        /// Drift particles play only while the drift coefficient is strictly above this value; see
        /// UpdateDriftFxState.
        /// </summary>
        private const float DRIFT_FX_MIN_COEFFICIENT = 0.3f;
        #endregion
        #region Private Static fields
        /// <summary>
        /// Returns the child transform with the ground hotspot name anywhere under the wheel. It
        /// logs an error and returns null when the wheel is null or the child is missing.
        /// </summary>
        private static Transform GetWheelGroundFxHotspot(Transform wheelTransform)
        {
            if (wheelTransform == null || string.IsNullOrEmpty(GROUND_FX_HOTSPOT_NAME))
            {
                Logger.LogError("WheelFx", "wheelTransform cannot be null");
                return null;
            }

            var groundFxHotspot = wheelTransform.FindChildRecursively(GROUND_FX_HOTSPOT_NAME, true);
            if (groundFxHotspot == null) { Debug.LogError("Hotspot for ground Fx was not found ! " + wheelTransform.gameObject + " must have a child transform named \"" + GROUND_FX_HOTSPOT_NAME + "\""); }
            return groundFxHotspot;
        }

        /// <summary>
        /// Same lookup for the drift hotspot. Its result is null in the same cases.
        /// </summary>
        private static Transform GetWheelDriftFxHotspot(Transform wheelTransform)
        {
            if (wheelTransform == null)
            {
                Logger.LogError("WheelFx", "wheelTransform cannot be null");
                return null;
            }

            var driftFxHotspot = wheelTransform.FindChildRecursively(DRIFT_FX_HOTSPOT_NAME, true);
            if (driftFxHotspot == null) { Debug.LogError("Hotspot for drift Fx was not found ! " + wheelTransform.gameObject + " must have a child transform named \"" + DRIFT_FX_HOTSPOT_NAME + "\""); }
            return driftFxHotspot;
        }
        #endregion
        #region Private fields & properties
        VehicleFx _owner;
        /// <summary>
        /// The wheel id indexes this wheel in Dynamics and is also cast to FourWheel to compute the
        /// axle; the constructor replaces the Rear default.
        /// </summary>
        int _wheelId;
        FourWheelAxle _wheelAxle = FourWheelAxle.Rear;
        Dynamics _dynamics;

        Transform _wheelTransform;

        Transform _groundFxHotspot;
        Transform _driftFxHotspot;

        /// <summary>
        /// Instances are cached per ground material GUID, so each material's effect is instantiated
        /// at most once per wheel. A null result is cached too when a material has no effect, so
        /// the instanciator is not asked again.
        /// </summary>
        Dictionary<Guid, ParticleSystem> _groundFxByMaterial = new Dictionary<Guid, ParticleSystem>();
        Dictionary<Guid, ParticleSystem> _driftFxByMaterial = new Dictionary<Guid, ParticleSystem>();

        /// <summary>
        /// Effects selected for the current ground material. They are null when there is no
        /// material or the material has no effect.
        /// </summary>
        ParticleSystem _groundFx;
        ParticleSystem _driftFx;
        /// <summary>
        /// Emission multipliers that _driftFx had when it was selected. They are written back onto
        /// it when another effect replaces it.
        /// </summary>
        float _driftFXDefaultRateOverTimeMultiplier;
        float _driftFXDefaultRateOverDistanceMultiplier;

        VehicleSkidmarkRenderer _skidmarks;
        VehicleSkidmarkRenderer _offRoadSkidmarks;

        /// <summary>
        /// Guid.Empty means no ground material. GroundChanged with Guid.Empty deselects both
        /// effects.
        /// </summary>
        Guid _groundMaterialGuid = Guid.Empty;

        bool _isOnRoadSide = false;
        #endregion

        #region Constructor
        /// <summary>
        /// Hotspots are resolved once here. Skidmarks are created only when a RaceFxManager exists
        /// and the ground hotspot was found, while particle systems wait for the first ground
        /// contact with a new material.
        /// </summary>
        public WheelFx(Transform wheelTransform, Dynamics dynamics, int wheelId, VehicleFx owner)
        {
            _owner = owner;
            _wheelTransform = wheelTransform;
            _dynamics = dynamics;
            _wheelId = wheelId;
            // The axle is computed once and later decides whether front-wheel or rear-wheel
            // prefabs are requested from the instanciator.
            _wheelAxle = FourWheelElementUtils.ComputeAxle((FourWheel)_wheelId);

            _groundFxHotspot = GetWheelGroundFxHotspot(_wheelTransform);
            _driftFxHotspot = GetWheelDriftFxHotspot(_wheelTransform);

            var fxManager = RaceFxManager.GetMostSpecialized();
            if (fxManager != null)
            {
                if (_groundFxHotspot != null)
                    InstantiateSkidmarks(_groundFxHotspot.transform);
                else
                    Logger.Log(GetType().Name, "No groundFxHotspot won't instantiate Skidmarks");
            }
            else Logger.LogError(GetType().ToString(), "No RaceFxManager found, there won't be any Fx!");
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Destroys the GameObjects of every cached particle instance and of both skidmark
        /// renderers, then drops all references. Null entries cached for materials without effects
        /// are skipped.
        /// </summary>
        internal void OnDestroyFx()
        {
            _owner = null;
            _wheelTransform = null;

            _groundFxHotspot = null;
            _driftFxHotspot = null;
            if(_groundFxByMaterial != null)
            {
                foreach (var it in _groundFxByMaterial)
                    if (it.Value != null) MonoBehaviour.Destroy(it.Value.gameObject);
                _groundFxByMaterial.Clear();
                _groundFxByMaterial = null;
            }
            if (_driftFxByMaterial != null)
            {
                foreach (var it in _driftFxByMaterial)
                    if (it.Value != null) MonoBehaviour.Destroy(it.Value.gameObject);
                _driftFxByMaterial.Clear();
                _driftFxByMaterial = null;
            }
            _groundFx = null;
            _driftFx = null;
            _driftFXDefaultRateOverTimeMultiplier = 0;
            _driftFXDefaultRateOverDistanceMultiplier = 0;

            if (_skidmarks != null) { MonoBehaviour.Destroy(_skidmarks.gameObject); _skidmarks = null; }
            if (_offRoadSkidmarks != null) { MonoBehaviour.Destroy(_offRoadSkidmarks.gameObject); _offRoadSkidmarks = null; }

            _groundMaterialGuid = Guid.Empty;
        }

        /// <summary>
        /// Switching to Guid.Empty with StopEmittingAndClear deselects both effects and removes
        /// their live particles at once. The next UpdateFx on ground then sees a different GUID and
        /// reselects the cached effects. With onlySkidmarks, only the trails are erased.
        /// </summary>
        internal void ClearFx(bool onlySkidmarks)
        {
            if (!onlySkidmarks)
                GroundChanged(Guid.Empty, ParticleSystemStopBehavior.StopEmittingAndClear);
            _skidmarks?.ClearSkidmark();
            _offRoadSkidmarks?.ClearSkidmark();
        }

        /// <summary>
        /// Order matters: the ground type is refreshed first so the play/stop decisions act on the
        /// effects for the current material. The drift coefficient is computed once and shared by
        /// the drift particles and the skidmarks.
        /// </summary>
        internal void UpdateFx()
        {
            UpdateGroundType();

            UpdateGroundFxState();

            float driftCoefficient = ComputeDriftCoefficient();
            UpdateDriftFxState(driftCoefficient);

            UpdateSkidmarks(driftCoefficient);
        }

        /// <summary>
        /// Pause(true) and Play(true) include child systems. Only playing effects are paused and
        /// only paused ones are resumed, so stopped effects stay stopped.
        /// </summary>
        internal void PauseGame()
        {
            if (_groundFx != null && _groundFx.isPlaying)
                _groundFx.Pause(true);
            if (_driftFx != null && _driftFx.isPlaying)
                _driftFx.Pause(true);
        }

        internal void ResumeGame()
        {
            if (_groundFx != null && _groundFx.isPaused)
                _groundFx.Play(true);
            if (_driftFx != null && _driftFx.isPaused)
                _driftFx.Play(true);
        }

        public Guid GetMaterialGUID() { return _groundMaterialGuid; }
        #endregion

        #region Private methods
        /// <summary>
        /// Material changes are picked up only while the wheel touches ground with an intact joint.
        /// In the air, the previous material and its effects are kept.
        /// </summary>
        void UpdateGroundType()
        {
            var nativeWheel = _dynamics.GetNativeWheel(_wheelId);
            if (nativeWheel.IsOnGround && !nativeWheel.IsJointBroken)
            {
                var gt = nativeWheel.MaterialExtraInfosGUID;
                if (_groundMaterialGuid != gt)
                {
                    GroundChanged(gt);
                }
            }
        }

        /// <summary>
        /// Selects the effects for a material and stops outgoing ones with the given behavior; the
        /// default StopEmitting lets existing particles finish. Nothing is started here, because
        /// UpdateGroundFxState and UpdateDriftFxState do that.
        /// </summary>
        void GroundChanged(Guid groundMaterialGuid, ParticleSystemStopBehavior stoppingFxBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            var newGroundFx = GetAppropriateGroundFx(groundMaterialGuid);
            var newDriftFx = GetAppropriateDriftFx(groundMaterialGuid);

            if (_groundFx != newGroundFx)
            {
                _groundFx?.Stop(true, stoppingFxBehavior);
                _groundFx = newGroundFx;
            }

            if (_driftFx != newDriftFx)
            {
                // The outgoing drift effect gets its remembered emission multipliers back before
                // it is left in the cache.
                if (_driftFx != null)
                {
                    _driftFx.Stop(true, stoppingFxBehavior);
                    var emissionModule = _driftFx.emission;
                    emissionModule.rateOverTimeMultiplier = _driftFXDefaultRateOverTimeMultiplier;
                    emissionModule.rateOverDistanceMultiplier = _driftFXDefaultRateOverDistanceMultiplier;
                }

                _driftFx = newDriftFx;

                // Record the incoming effect's multipliers so they can be restored when it is
                // replaced.
                if (_driftFx != null)
                {
                    var emissionModule = _driftFx.emission;
                    _driftFXDefaultRateOverTimeMultiplier = emissionModule.rateOverTimeMultiplier;
                    _driftFXDefaultRateOverDistanceMultiplier = emissionModule.rateOverDistanceMultiplier;
                }
            }

            _groundMaterialGuid = groundMaterialGuid;
        }

        /// <summary>
        /// Returns null for no material or when the owner disables ground effects. On a cache miss
        /// it asks the instanciator for the front or rear variant, then parents the instance under
        /// the hotspot keeping its local pose (worldPositionStays false). The result is cached even
        /// when it is null.
        /// </summary>
        ParticleSystem GetAppropriateGroundFx(Guid groundMaterialGuid)
        {
            if (groundMaterialGuid == Guid.Empty || _owner.NoGroundFx)
                return null;

            ParticleSystem fx;
            if (!_groundFxByMaterial.TryGetValue(groundMaterialGuid, out fx))
            {
                fx = _owner.WheelFxInstanciator.InstantiateGroundParticleSystem(groundMaterialGuid, _wheelAxle == FourWheelAxle.Front);
                if (fx != null && _groundFxHotspot != null)
                    fx.transform.SetParent(_groundFxHotspot.transform, false);
                _groundFxByMaterial.Add(groundMaterialGuid, fx);
            }
            return fx;
        }

        /// <summary>
        /// Mirrors GetAppropriateGroundFx for drift effects, using NoDriftFx and the drift hotspot.
        /// </summary>
        ParticleSystem GetAppropriateDriftFx(Guid groundMaterialGuid)
        {
            if (groundMaterialGuid == Guid.Empty || _owner.NoDriftFx)
                return null;

            ParticleSystem fx;
            if (!_driftFxByMaterial.TryGetValue(groundMaterialGuid, out fx))
            {
                fx = _owner.WheelFxInstanciator.InstantiateDriftParticleSystem(groundMaterialGuid, _wheelAxle == FourWheelAxle.Front);
                if (fx != null && _driftFxHotspot != null)
                    fx.transform.SetParent(_driftFxHotspot.transform, false);
                _driftFxByMaterial.Add(groundMaterialGuid, fx);
            }
            return fx;
        }

        /// <summary>
        /// Instantiates the normal and off-road skidmark renderers from RaceFxManager prefabs and
        /// parents them under the given transform keeping their local pose. Either stays null when
        /// its prefab is missing, and nothing is created when the owner sets NoSkidmarks.
        /// </summary>
        void InstantiateSkidmarks(Transform fxTransform)
        {
            if (_owner.NoSkidmarks)
                return;

            var skidmarksPrefab = RaceFxManager.GetSkidmarksRenderer();
            if (skidmarksPrefab != null)
            {
                _skidmarks = MonoBehaviour.Instantiate(skidmarksPrefab);
                if (_skidmarks == null)
                    Logger.LogError(GetType().ToString(), "No VehicleSkidmarkRenderer found in prefab (prefabSkidmarks)!");
                else
                    _skidmarks.transform.SetParent(fxTransform, false);
            }

            var offRoadSkidmarksPrefab = RaceFxManager.GetOffRoadSkidmarksRenderer();
            if (offRoadSkidmarksPrefab != null)
            {
                _offRoadSkidmarks = MonoBehaviour.Instantiate(offRoadSkidmarksPrefab);
                if (_offRoadSkidmarks == null)
                    Logger.LogError(GetType().ToString(), "No VehicleSkidmarkRenderer found in prefab (prefabOffRoadSkidmarks)!");
                else
                    _offRoadSkidmarks.transform.SetParent(fxTransform, false);
            }
        }

        /// <summary>
        /// Ground particles play while the wheel has contact, its joint is intact and the vehicle
        /// is not moving slowly. Otherwise they are stopped with Unity's default StopEmitting, so
        /// live particles fade out.
        /// </summary>
        void UpdateGroundFxState()
        {
            if (_groundFx != null)
            {
                var nativeWheel = _dynamics.GetNativeWheel(_wheelId);
                if (nativeWheel.IsOnGround && !nativeWheel.IsJointBroken && !_dynamics.IsMovingSlowly)
                {
                    if (!_groundFx.isPlaying)
                        _groundFx.Play(true);
                }
                else
                {
                    if (!_groundFx.isStopped)
                        _groundFx.Stop(true);
                }
            }
        }

        /// <summary>
        /// Example: a coefficient of 0.35 starts drift particles, while 0.3 or less stops them.
        /// Losing contact or a broken joint stops them whatever the coefficient is.
        /// </summary>
        void UpdateDriftFxState(float driftCoefficient)
        {
            if (_driftFx == null)
                return;

            var nativeWheel = _dynamics.GetNativeWheel(_wheelId);
            if (nativeWheel.IsOnGround && !nativeWheel.IsJointBroken)
            {
                if (driftCoefficient > DRIFT_FX_MIN_COEFFICIENT)
                {
                    if (!_driftFx.isPlaying)
                        _driftFx.Play(true);
                }
                else
                {
                    if (_driftFx.isPlaying)
                        _driftFx.Stop(true);
                }
            }
            else if (_driftFx.isPlaying)
                _driftFx.Stop(true);
        }

        /// <summary>
        /// Needs _skidmarks; the off-road renderer is optional and is skipped when it was not
        /// created.
        /// </summary>
        void UpdateSkidmarks(float driftCoefficient)
        {
            if (_skidmarks == null)
                return;

            var nativeWheel = _dynamics.GetNativeWheel(_wheelId);

            // Skidmarks
            bool isAboveOffRoad = nativeWheel.IsOnRoadSide;
            // When the wheel reports IsOnRoadSide or _isOnRoadSide is set, the normal trail gets
            // alpha 0 and the off-road trail gets 0.1 plus 0.9 times drift. Otherwise the off-road
            // trail gets 0 and the normal trail takes the drift coefficient. Example: drift 0.5 on
            // the road side gives an off-road alpha of 0.55.
            bool isAboveRoad = isAboveOffRoad || _isOnRoadSide;

            float skidmarksAlpha = isAboveRoad ? 0 : driftCoefficient;
            float offRoadSkidmarksAlpha = isAboveRoad ? 0.1f + driftCoefficient * 0.9f : 0;
            // Width narrows linearly from full to 20% as the slip angle goes from 0 to pi/2
            // radians, and negative angles clamp to full width. Example: slip angle pi/4 gives 60%
            // of the width.
            float dynamicWidth = Mathf.Lerp(nativeWheel.Width, nativeWheel.Width * 0.2f, Mathf.Clamp01(nativeWheel.SlipAngle / (Mathf.PI * 0.5f)));
            // The point is moved ahead of the contact by the wheel's longitudinal and lateral
            // velocity along the wheel transform's forward and right axes, times this frame's
            // delta time.
            Vector3 distanceWhileAddingPoint = _wheelTransform.forward * nativeWheel.LongitudinalVelocity + _wheelTransform.right * nativeWheel.LateralVelocity;
            var dt = Time.deltaTime;

            // Both renderers receive the same point every frame; the one not in use gets alpha 0.
            _offRoadSkidmarks?.AddPoint((Vector3)nativeWheel.ContactPosition + distanceWhileAddingPoint * dt, offRoadSkidmarksAlpha, _wheelTransform.rotation, nativeWheel.ContactNormal, dynamicWidth);
            _skidmarks.AddPoint((Vector3)nativeWheel.ContactPosition + distanceWhileAddingPoint * dt, skidmarksAlpha, _wheelTransform.rotation, nativeWheel.ContactNormal, dynamicWidth);
        }

        /// <summary>
        /// Returns 0 when the wheel is airborne, has a broken joint or has no measurable velocity.
        /// It also returns 0 when the vehicle moves slowly with the pedal fully released.
        /// </summary>
        float ComputeDriftCoefficient()
        {
            var nativeWheel = _dynamics.GetNativeWheel(_wheelId);

            if (!nativeWheel.IsOnGround || nativeWheel.IsJointBroken)
                return 0;

            if (Mathf.Abs(nativeWheel.LongitudinalVelocity) <= Mathf.Epsilon && Mathf.Abs(nativeWheel.LateralVelocity) <= Mathf.Epsilon)
                return 0;

            if (_dynamics.IsMovingSlowly && _dynamics.NativeEngine.Control.PedalPosition == 0)
                return 0;

            // Slip angle beyond 5 degrees adds 1/90 per degree, and below 5 degrees this term is
            // negative and reduces the sum. Slip ratio beyond 0.1 adds one third per unit. The sum
            // is clamped to 0..1 and then eased with 1 - (1 - x)^2. Example: 50 degrees with slip
            // ratio 0.1 gives 0.5, which eases to 0.75.
            float slipAngleContrib = (Mathf.Abs(nativeWheel.SlipAngleInDeg) - 5.0f) / 90.0f;
            float slipRatioContrib = Mathf.Clamp01((Mathf.Abs(nativeWheel.SlipRatio) - 0.1f) / 3.0f + slipAngleContrib);
            slipRatioContrib = 1 - Mathf.Pow(1 - slipRatioContrib, 2);

            // Scaled by two thirds of the load coefficient. Example: a load of 1.5 keeps 0.75 as
            // 0.75. The result can exceed 1 only when the load coefficient is above 1.5.
            return slipRatioContrib * (nativeWheel.LoadCoefficient * 2.0f / 3);
        }
        #endregion
    }
}
