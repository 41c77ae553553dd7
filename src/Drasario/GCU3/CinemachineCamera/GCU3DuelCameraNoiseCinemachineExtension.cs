/*
 * Shakes the camera when the duel mode reports a life update for this camera's vehicle. Initialize
 * only subscribes when the current game mode is a DuelRaceMode that has a DuelRaceModeModule;
 * otherwise the shake flag never turns on and every update returns at once. A triggered shake runs
 * a countdown during which Cinemachine noise, scaled by the settings' gains, is added to the
 * camera's position and orientation.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Race;
using Drasario.Racing.CinemachineCamera;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    public class GCU3DuelCameraNoiseCinemachineExtension : IRacingCameraCinemachineExtension<GCU3DuelCameraNoiseComponentSettings>
    {
        private const float SEED_AMPLITUDE = 1000f;

        private Vector3 _noiseOffsets = Vector3.zero;

        private float _noiseTime;
        private bool _isShaking;
        private float _shakeTimer;

        private DuelRaceModeModule _duelRaceModeModule;

        public override void Initialize()
        {
            if (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode is not DuelRaceMode duelRaceMode)
                return;

            if (!duelRaceMode.TryGetFirstModuleOfType(out _duelRaceModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.Camera>($"You are in a [{nameof(DuelRaceMode)}] but you don't have a [{nameof(DuelRaceModeModule)}] ! Please bro wake up.");
                return;
            }

            // Removed again in OnDestroy through the stored module reference.
            _duelRaceModeModule.OnPlayersLifeUpdate += TriggerShake;

            _noiseTime = 0;
            _isShaking = false;
            _shakeTimer = 0;

            // Each axis offset is drawn from [-1000, 1000], so each instance samples a different
            // stretch of the noise.
            ReSeed();
        }

        protected override void OnDestroy()
        {
            if (_duelRaceModeModule != null)
            {
                _duelRaceModeModule.OnPlayersLifeUpdate -= TriggerShake;
                _duelRaceModeModule = null;
            }

            base.OnDestroy();
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            if (!_isShaking)
                return;

            _noiseTime += deltaTime * Settings.FrequencyGain;
            _shakeTimer -= deltaTime;
            // The decrement comes before the check, so the frame that reaches zero applies no
            // noise: a 0.5 s duration at 0.25 s frames shakes on one frame (0.5 to 0.25), then
            // stops at 0.
            if (_shakeTimer <= 0)
            {
                _isShaking = false;
                return;
            }

            float amplitude = Settings.AmplitudeGain;
            NoiseSettings noiseProfile = Settings.NoiseProfile;

            Vector3 positionNoise = NoiseSettings.GetCombinedFilterResults(noiseProfile.PositionNoise, _noiseTime, _noiseOffsets);
            Vector3 orientationNoise = NoiseSettings.GetCombinedFilterResults(noiseProfile.OrientationNoise, _noiseTime, _noiseOffsets);

            Vector3 posShake = positionNoise * amplitude;
            Vector3 orientationShake = orientationNoise * amplitude;

            // Position noise is rotated into camera space; the orientation shake is composed on
            // the right, in the camera's local frame.
            state.PositionCorrection += state.CorrectedOrientation * posShake;
            state.OrientationCorrection = state.OrientationCorrection * Quaternion.Euler(orientationShake);
        }

        private void TriggerShake(RacerDuelDatas datas)
        {
            // Life updates for other racers are ignored.
            if (datas.Racer.VehicleActor.ActorId != VehicleActor.ActorId)
                return;

            // Retriggering during a shake restarts the full duration; noise time is kept, so the
            // noise continues from where it was.
            _shakeTimer = Settings.ShakeDuration;
            _isShaking = true;
        }

        private void ReSeed()
        {
            _noiseOffsets = new Vector3(Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE),
                                        Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE),
                                        Random.Range(-SEED_AMPLITUDE, SEED_AMPLITUDE));
        }
    }
}
