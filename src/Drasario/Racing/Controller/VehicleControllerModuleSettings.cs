/*
 * Abstract base for vehicle controller module settings that holds the action-bindings asset and a
 * default steering sensitivity slider limited to 0..1 in the inspector. GetSteeringSensitivity
 * returns 1 unless a subclass overrides it, whatever the slider is set to.
 */
using UnityEngine;
using Drasario.Game.Actor.Controller;


namespace Drasario.Racing.Controller
{
    public abstract class VehicleControllerModuleSettings : IControllerModuleSettings
    {
        [Header("Actions")]
        [SerializeField] VehicleControllerActionSettings _vehicleControllerActionSettings;

        protected VehicleControllerModuleSettings()
        {
        }

        public VehicleControllerActionSettings Actions
        {
            get { return _vehicleControllerActionSettings; }
        }

        public float DefaultSteeringSensitivityValue
        {
            get { return _steeringSensitivityValue; }
        }

        [SerializeField] [Range(0, 1)] float _steeringSensitivityValue = 1;

        public virtual float GetSteeringSensitivity()
        {
            return 1.0f;
        }
    }
}
