/*
 * Adds a collision-triggered shake by subscribing to the vehicle's dynamics collision events. A
 * qualifying collision sets a one-shot UI flag and restarts a countdown. Later camera updates
 * consume the flag by shaking the player's race HUD and, while the countdown runs, add Cinemachine
 * noise to the camera's position and orientation. The HUD shake controller is looked up among the
 * player racers in Initialize, so a vehicle that is not a player racer keeps a null controller and
 * gets camera shake only.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Game.Actor;
using Drasario.GCU3.Race;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.UI;
using Drasario.Physics.Dynamics;
using System.Collections.Generic;
using Drasario.Racing.CinemachineCamera;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    public sealed class GCU3CollisionShakeCinemachineExtension : IRacingCameraCinemachineExtension<GCU3CollisionShakeComponentSettings>
    {
        /// <summary>
        /// Each axis offset is drawn from [-1000, 1000], so each instance samples a different
        /// stretch of the noise and does not shake in step with others.
        /// </summary>
        private const float SEED_AMPLITUDE = 1000f;

        private UIShakeController _shakeController;

        private float _normalCollisionVelocity;
        private float _tangentialCollisionVelocity;

        private Vector3 _noiseOffsets = Vector3.zero;

        private bool _startShaking;

        private float _noiseTime;
        private float _shakeTimer;

        protected override void OnDestroy()
        {
            _shakeController = null;
            if (VehicleActor != null && VehicleActor.DynamicsModule != null)
                VehicleActor.DynamicsModule.UnregisterToCollisionEvent(OnCollisionEvent);

            base.OnDestroy();
        }

        public override void Initialize()
        {
            VehicleActor.DynamicsModule.RegisterToCollisionEvent(OnCollisionEvent);
            _noiseOffsets = new Vector3(Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE), Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE), Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE));

            // Thresholds are converted to km/h once here, to match the units of the collision
            // event's velocities.
            _normalCollisionVelocity = Settings.NormalCollisionVelocity.ToKmh();
            _tangentialCollisionVelocity = Settings.TangentialCollisionVelocity.ToKmh();

            if (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule))
            {
                List<IRacer> playerRacers = new List<IRacer>();
                racersManagementModule.GetPlayerRacers(ref playerRacers);
                foreach (IRacer racer in playerRacers)
                {
                    // No matching racer leaves _shakeController null, and the UI shake is then
                    // skipped.
                    if (racer.VehicleActor.ActorId == VehicleActor.ActorId)
                        _shakeController = racer.View.RaceUIGameObject.GetComponent<GCU3RaceHudMenu>().UIShakeController;
                }
            }
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            // UI Shake
            if (Settings.ShakeUI && _startShaking && _shakeController != null)
            {
                // Done this way because the function has to be called on update to work otherwise no possibility to shake a last time
                _startShaking = false;
                // The flag is cleared first, so several collisions before the next update yield a
                // single UI shake.
                _shakeController.TriggerShake(Settings.UIDuration, Settings.UIAmplitude, Settings.UIIntensityCurve);
            }

            // Camera Shake
            if (!Settings.ShakeCamera || _shakeTimer <= 0f)
                return;

            // The timer is checked before the decrement: with a 0.5 s duration and 0.25 s frames,
            // noise is applied on two frames (timer 0.5, then 0.25) and stops once it reaches 0.
            // Noise time is never reset, so each shake continues the curve where the last one
            // ended.
            _noiseTime += deltaTime * Settings.CameraFrequencyGain;
            _shakeTimer -= deltaTime;

            float amplitude = Settings.CameraAmplitudeGain;
            NoiseSettings noiseProfile = Settings.CameraNoiseProfile;

            Vector3 positionNoise = NoiseSettings.GetCombinedFilterResults(noiseProfile.PositionNoise, _noiseTime, _noiseOffsets);
            Vector3 orientationNoise = NoiseSettings.GetCombinedFilterResults(noiseProfile.OrientationNoise, _noiseTime, _noiseOffsets);

            Vector3 posShake = positionNoise * amplitude;
            Vector3 orientationShake = orientationNoise * amplitude;

            // Position noise is rotated into the camera's orientation, so its axes are
            // camera-relative; the orientation shake is multiplied on the right, which applies it
            // in the camera's local frame after earlier corrections.
            state.PositionCorrection += state.CorrectedOrientation * posShake;
            state.OrientationCorrection = state.OrientationCorrection * Quaternion.Euler(orientationShake);
        }

        private void OnCollisionEvent(CollisionEventArgs collisionEventArgs)
        {
            // Events arriving while the extension is disabled are dropped, not queued.
            if (!isActiveAndEnabled)
                return;

            // All three gates must pass. For example, with 20 and 10 km/h thresholds, an impact of
            // 25 km/h normal but 5 km/h tangential is ignored.
            if (collisionEventArgs.CollisionType != Settings.CollisionType
                || collisionEventArgs.NormalVelocityInKmph < _normalCollisionVelocity
                || collisionEventArgs.TangentialVelocityInKmph < _tangentialCollisionVelocity)
                return;

            // Each flag vetoes only its own kind of collision; a collision that is neither dynamic
            // nor a wall passes both checks.
            if (collisionEventArgs.IsCollidingDynamics && !Settings.CollideWithDynamics)
                return;
            if (collisionEventArgs.IsCollidingWall && !Settings.CollideWithWalls)
                return;

            _startShaking = true;
            // A new collision restarts the full duration, even in the middle of a shake.
            _shakeTimer = Settings.CameraShakeDuration;
        }
    }
}
