using UnityEngine;
using Unity.Entities;
using Drasario.Vehicle.DOTS;
using Unity.Physics.Systems;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Blends player input with the additional controller's input, weighting each channel by its
    /// own assistance ratio.
    /// </summary>
    public class AssistanceInputControllerMixer : IInputControllerMixer
    {
        float _throttleAssistanceRatio;
        float _brakingAssistanceRatio;
        float _steeringAssistanceRatio;
        float _defaultThrottleAssistanceRatio;
        float _defaultBrakingAssistanceRatio;
        float _defaultSteeringAssistanceRatio;

        #region Constructors

        public AssistanceInputControllerMixer(float throttleAssistanceRatio, 
                                              float brakingAssistanceRatio, 
                                              float steeringAssistanceRatio)
        {
            ThrottleAssistanceRatio = throttleAssistanceRatio;
            BrakingAssistanceRatio = brakingAssistanceRatio;
            SteeringAssistanceRatio = steeringAssistanceRatio;
            // Defaults are copied from the clamped properties, so they start in the range 0 to 1.
            _defaultThrottleAssistanceRatio = ThrottleAssistanceRatio;
            _defaultBrakingAssistanceRatio = BrakingAssistanceRatio;
            _defaultSteeringAssistanceRatio = SteeringAssistanceRatio;
        }

        #endregion

        #region Accessors

        /// <summary>
        /// Gets or sets the assistance ratio applied on the throttle/acceleration.
        /// </summary>
        /// <remarks>
        /// The ratio value is clamped to [0.0f, 1.0f] interval.
        /// </remarks>
        public float ThrottleAssistanceRatio
        {
            get => _throttleAssistanceRatio;
            set => _throttleAssistanceRatio = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Gets or sets the assistance ratio applied on the braking.
        /// </summary>
        /// <remarks>
        /// The ratio value is clamped to [0.0f, 1.0f] interval.
        /// </remarks>
        public float BrakingAssistanceRatio
        {
            get => _brakingAssistanceRatio;
            set => _brakingAssistanceRatio = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Gets or sets the assistance ratio applied on the steering.
        /// </summary>
        /// <remarks>
        /// The ratio value is clamped to [0.0f, 1.0f] interval.
        /// </remarks>
        public float SteeringAssistanceRatio
        {
            get => _steeringAssistanceRatio;
            set => _steeringAssistanceRatio = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Gets or sets the default assistance ratio applied on the throttle/acceleration.
        /// </summary>
        /// <remarks>
        /// The ratio value is clamped to [0.0f, 1.0f] interval.
        /// </remarks>
        public float DefaultThrottleAssistanceRatio
        {
            get => _defaultThrottleAssistanceRatio;
            private set => _defaultThrottleAssistanceRatio = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Gets or sets the default assistance ratio applied on the braking.
        /// </summary>
        /// <remarks>
        /// The ratio value is clamped to [0.0f, 1.0f] interval.
        /// </remarks>
        public float DefaultBrakingAssistanceRatio
        {
            get => _defaultBrakingAssistanceRatio;
            private set => _defaultBrakingAssistanceRatio = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Gets or sets the default assistance  ratio applied on the steering.
        /// </summary>
        /// <remarks>
        /// The ratio value is clamped to [0.0f, 1.0f] interval.
        /// </remarks>
        public float DefaultSteeringAssistanceRatio
        {
            get => _defaultSteeringAssistanceRatio;
            private set => _defaultSteeringAssistanceRatio = Mathf.Clamp01(value);
        }

        #endregion

        #region Interface

        /// <summary>
        /// Sets the default assistance ratios.
        /// </summary>
        public void SetDefaultAssistanceRatios(float throttleAssistanceRatio, 
                                               float brakingAssistanceRatio, 
                                               float steeringAssistanceRatio)
        {
            DefaultThrottleAssistanceRatio = throttleAssistanceRatio;
            DefaultBrakingAssistanceRatio = brakingAssistanceRatio;
            DefaultSteeringAssistanceRatio = steeringAssistanceRatio;
        }

        /// <summary>
        /// Apply the default assistance ratios.
        /// </summary>
        /// <remarks>
        /// Reset the assistance ratios with current default assistance ratios.
        /// </remarks>
        public void ApplyDefaultAssistanceRatios()
        {
            // Defaults were clamped when set, so assigning the fields directly keeps every ratio
            // within 0 to 1.
            _throttleAssistanceRatio = _defaultThrottleAssistanceRatio;
            _brakingAssistanceRatio = _defaultBrakingAssistanceRatio;
            _steeringAssistanceRatio = _defaultSteeringAssistanceRatio;
        }

        /// <inheritdoc cref="IInputController.UpdateControls"/>
        public override void UpdateControls(float deltaTime)
        {
            // Without an additional controller, the raw player input passes through unchanged.
            var engineInput = Engine.PedalPosition;
            var brakingInput = Braking.PedalPosition;
            var handbrakeInput = Braking.HandbrakePosition;
            var steeringInput = Steering.Position;
            var steeringVelocityInput = Steering.Velocity;

            if (_additionalInputController != null)
            {
                // The additional controller is updated first, so the blend below uses its inputs
                // for this frame.
                _additionalInputController.UpdateControls(deltaTime);
                // Assistance can only add braking and never reduces the player's braking.
                if (_additionalInputController.CurrentBraking.PedalPosition > Braking.PedalPosition)
                {
                    // For example, a player at 0.2, an assistant at 0.8 and a ratio of 0.5 give
                    // 0.5.
                    brakingInput = Mathf.Lerp(Braking.PedalPosition, _additionalInputController.CurrentBraking.PedalPosition, _brakingAssistanceRatio);
                }
                // Full braking assistance cancels the player's handbrake.
                handbrakeInput = _brakingAssistanceRatio < 1.0f ? handbrakeInput : 0.0f;
                // Unlike braking, throttle blends in both directions, so assistance can also lower
                // the player's throttle.
                engineInput = Mathf.Lerp(Engine.PedalPosition, _additionalInputController.CurrentEngine.PedalPosition, _throttleAssistanceRatio);
                steeringInput = Mathf.Lerp(Steering.Position, _additionalInputController.CurrentSteering.Position, _steeringAssistanceRatio);
                steeringVelocityInput = Mathf.Lerp(Steering.Velocity, _additionalInputController.CurrentSteering.Velocity, _steeringAssistanceRatio);
            }

            UpdateEngineInputControl(CurrentEngine, Engine, engineInput);
            UpdateBrakingInputControl(CurrentBraking, Braking, handbrakeInput, brakingInput);
            UpdateSteeringInputControl(CurrentSteering, Steering, steeringInput, steeringVelocityInput);
            // The gearbox is never blended and always follows the player's controller.
            UpdateGearBoxInputControl(CurrentGearBox, GearBox);
        }

        /// <summary>
        /// Sets the value of all assistance ratios.
        /// </summary>
        public void SetAssistanceRatios(float assistanceRatio)
        {
            BrakingAssistanceRatio = assistanceRatio;
            ThrottleAssistanceRatio = assistanceRatio;
            SteeringAssistanceRatio = assistanceRatio;
        }

        /// <inheritdoc cref="IInputController.RefreshComponents(EntityManager, Entity)"/>
        public override void RefreshComponents(EntityManager entityManager, Entity entity)
        {
            if(_additionalInputController != null)
            {
                // Mixing components exist only while an additional controller is attached, and are
                // removed otherwise.
                entityManager.AddComponent<AssistanceInputControllersMixingComponentData>(entity);
                entityManager.AddComponent<AssistanceRatiosMultipliersComponentData>(entity);
                entityManager.AddComponent<ShouldBypassPlayerInputsComponentData>(entity);
                entityManager.AddComponent<AiInputControllerComponentData>(entity);
            }
            else
            {
                entityManager.RemoveComponent<AssistanceInputControllersMixingComponentData>(entity);
                entityManager.RemoveComponent<AssistanceRatiosMultipliersComponentData>(entity);
                entityManager.RemoveComponent<ShouldBypassPlayerInputsComponentData>(entity);
                entityManager.RemoveComponent<AiInputControllerComponentData>(entity);
            }
            // Player and current-controller components are added in both branches.
            entityManager.AddComponent<PlayerInputControllerComponentData>(entity);
            entityManager.AddComponent<CurrentInputControllerComponentData>(entity);
        }

        #endregion
    }
}
