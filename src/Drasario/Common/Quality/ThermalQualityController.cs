using Drasario.Common.iOS;
using Drasario.Common.Quality.Debug;
using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Manages qualities depending on thermal state.
    /// </summary>
    [UseVisualElements]
    public class ThermalQualityController : QualityController
    {
        #region MonoBehaviour callbacks
        
        /// <summary>
        /// Attempts to register to current changed quality.
        /// </summary>
        /// <param name="tagToggledEventHandler">callback to be triggered when thermal state requests a new tag</param>
        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            // The handler is stored before the first reading so the initial state can be reported
            // at once.
            _tagToggledEventHandler = tagToggledEventHandler;
            TryUpdateThermalState(iOSThermalState.GetCurrentThermalState());
            // An Unknown state has still sent the nominal tag once. Disabling the component then
            // stops Update polling.
            if (_currentThermalState == ThermalState.Unknown) 
            {
                enabled = false;
                return; 
            }
        }

        /// <summary>
        /// Perdiodically checks current thermal state.
        /// </summary>
        void Update()
        {
            // The timer resets to zero instead of subtracting the period, so each check can run up
            // to a frame late.
            _timeSinceLastUpdate += Time.deltaTime;
            if (_timeSinceLastUpdate > _periodInSeconds)
            {
                _timeSinceLastUpdate = 0;
                TryUpdateThermalState(iOSThermalState.GetCurrentThermalState());
            }
        }

        /// <summary>
        /// Stops monitoring thermal state.
        /// </summary>
        void OnDestroy()
        {
            _tagToggledEventHandler = null;
        }
        #endregion MonoBehaviour callbacks

        /// <summary>
        /// Attempts to update current thermal state.
        /// This will actually update iff state is different from current one.
        /// </summary>
        /// <param name="thermalState">desired thermal state</param>
        private void TryUpdateThermalState(ThermalState thermalState)
        {
            // The state starts as null, so the first reading always differs and sends a tag.
            if (_currentThermalState != thermalState)
            {
                _currentThermalState = thermalState;
                ContextualTag contextualTag = GetAppropriateTag(thermalState);
                // A tag with no TagSet gives neither a call nor a warning. A set tag whose id is
                // not found logs a warning.
                if (contextualTag?.IsValid() == true)
                {
                    _tagToggledEventHandler(contextualTag, this);
                }
                else if (contextualTag != null)
                {
                    QualityManagerLogger.Log($"ThermalState : Found an appropriate Tag, but it is not valid. Please check how {this} is setup.", LogType.Warning, this);
                }
            }
        }

        /// <summary>
        /// Gets the appropriate tag for a given Thermal State.
        /// </summary>
        /// <param name="thermalState">desired thermal state</param>
        /// <returns>the relevant ContextualTag</returns>
        private ContextualTag GetAppropriateTag(ThermalState thermalState)
        {
            switch(thermalState)
            {
                case ThermalState.Unknown:
                case ThermalState.Nominal:
                    return _tagWhenNominal;
                case ThermalState.Fair:
                    return _tagWhenFair;
                case ThermalState.Serious:
                    return _tagWhenSerious;
                case ThermalState.Critical:
                    return _tagWhenCritical;
            }
            // Enum values not listed above throw.
            throw new System.ArgumentOutOfRangeException(nameof(thermalState));
        }

        [SerializeField]
        [Tooltip("Period in s")]
        private float _periodInSeconds = 0.5f;
        [Header("Tags")]
        [SerializeField]
        [Tooltip("Tag when state is ThermalState.Unknown or ThermalState.Nominal")]
        private ContextualTag _tagWhenNominal = new ContextualTag();
        [SerializeField]
        [Tooltip("Tag when state is ThermalState.Fair")]
        private ContextualTag _tagWhenFair = new ContextualTag();
        [SerializeField]
        [Tooltip("Tag when state is ThermalState.Serious")]
        private ContextualTag _tagWhenSerious = new ContextualTag();
        [SerializeField]
        [Tooltip("Tag when state is ThermalState.Critical")]
        private ContextualTag _tagWhenCritical = new ContextualTag();

        private QualityManager.TagToggledEventHandler _tagToggledEventHandler;
        private ThermalState? _currentThermalState;
        private float _timeSinceLastUpdate = 0;
    }
}
