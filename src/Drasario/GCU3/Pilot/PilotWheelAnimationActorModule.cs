/*
 * Animates steering for a vehicle actor. Each update reads the steering angle of the wheel at
 * index 0 from the vehicle dynamics, maps it through a settings curve to a value clamped to [-1,
 * 1], smooths it, and writes it to an animator float parameter and to the local Z rotation of a
 * steering wheel transform with added noise. PreloadInitialize fetches the dynamics and subscribes
 * to the pilot module's instantiation event. The animator and steering wheel transform are only
 * found once the pilot exists, so until then the smoothed value is computed but not applied.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using UnityEngine;

namespace Drasario.GCU3.Pilot
{
    using Dynamics = Drasario.Vehicle.Dynamics;
    public sealed class PilotWheelAnimationActorModule : IUpdatableActorModule, IPreloadInitializationActorModule
    {
        public PilotWheelAnimationActorModule(VehicleActor vehicleActor, PilotWheelAnimationSettings settings)
        {
            _vehicleActor = vehicleActor;
            _settings = settings;
        }

        public void Delete()
        {
            _vehicleActor = null;
            _steeringWheel = null;

            if (_pilotModule != null)
            {
                _pilotModule.PilotInstantiated -= OnPilotInstantiated;
                _pilotModule = null;
            }

            _dynamics = null;
            _settings = null;
            _animator = null;
        }

        public void PreloadInitialize()
        {
            // Without a pilot module the callback never fires, so the animator and steering wheel
            // stay null and Update only tracks the smoothed value.
            if (_vehicleActor.TryGetFirstModule(out _pilotModule))
            {
                _pilotModule.PilotInstantiated += OnPilotInstantiated;
            }

            if (_vehicleActor.DynamicsModule != null)
            {
                _dynamics = _vehicleActor.DynamicsModule.Dynamics;
            }
        }

        public void Update(float deltaTime)
        {
            if (_dynamics == null)
            {
                return;
            }

            NativeWheel wheelData = _dynamics.GetNativeWheel(0);
            float sterringAngleNormalized = Mathf.Clamp(_settings.SteeringWheelAngleByWheelDegreeAngle.Evaluate(wheelData.SteeringAngle), -1f, +1f);

            // SmoothDamp moves from the previous frame's value toward the target over about
            // DampSmoothTime seconds, capped at DampMaxVelocity units per second, with
            // _dampVelocity carried between calls.
            float curPosition = Mathf.SmoothDamp(_currentPosition, sterringAngleNormalized, ref _dampVelocity, _settings.DampSmoothTime, _settings.DampMaxVelocity);

            if (_animator != null && _animator.isActiveAndEnabled)
            {
                _animator.SetFloat(_settings.WheelDirectionParameterName, curPosition);
            }

            if (_steeringWheel != null)
            {
                Vector3 eulerAngles = _steeringWheel.transform.localEulerAngles;
                // With the default max left angle of -90, a smoothed value of 0.5 gives z = -45
                // degrees.
                float z = _settings.SteeringWheelMaxLeftAngle * curPosition;

                _steeringWheel.transform.localEulerAngles = ApplyNoise(new Vector3(eulerAngles.x, eulerAngles.y, z));
            }

            _currentPosition = curPosition;
        }

        private Vector3 ApplyNoise(Vector3 input)
        {
            float z = input.z;

            // The amplitude curve is sampled at the fractional part of Time.time, so it repeats
            // every second; at 12.3 s it is read at 0.3.
            float noiseByAngle = _settings.SteeringNoiseAmplitudeOverTime.Evaluate(Time.time % 1.0f);
            z += noiseByAngle * _settings.SteeringWheelNoiseByAngle.Evaluate(Mathf.Abs(input.z));
            z += noiseByAngle * _settings.SteeringWheelNoiseByVelocity.Evaluate(_vehicleActor.DynamicsModule.Dynamics.LongitudinalVelocity);

            return new Vector3(input.x, input.y, z);
        }

        private void OnPilotInstantiated(GameObject pilot)
        {
            // Unsubscribing here makes the lookup run only for the first pilot instantiated.
            _pilotModule.PilotInstantiated -= OnPilotInstantiated;

            _steeringWheel = _vehicleActor.transform.FindChildRecursively(_settings.SteeringWheelTransformName);
            _animator = pilot.GetComponentInChildren<Animator>();
        }

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleAttached()
        {
        }

        public void OnModuleDetached()
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }

        private VehicleActor _vehicleActor = null;
        private Transform _steeringWheel = null;
        private PilotActorModule _pilotModule = null;

        private PilotWheelAnimationSettings _settings = null;
        private Animator _animator = null;

        private float _currentPosition = 0.0f;
        private float _dampVelocity = 0.0f;

        private Dynamics _dynamics = null;
    }
}
