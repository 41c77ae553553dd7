/*
 * Holds three per-vehicle ratios as an ECS component, one each for throttle, braking and steering
 * assistance, filled either from explicit values or copied from an AssistanceInputControllerMixer.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct AssistanceInputControllersMixingComponentData : IComponentData
    {
        public float throttleAssistanceRatio;
        public float brakingAssistanceRatio;
        public float steeringAssistanceRatio;


        public AssistanceInputControllersMixingComponentData(float throttleAssistanceRatio, float brakingAssistanceRatio, float steeringAssistanceRatio)
        {
            this.throttleAssistanceRatio = throttleAssistanceRatio;
            this.brakingAssistanceRatio = brakingAssistanceRatio;
            this.steeringAssistanceRatio = steeringAssistanceRatio;
        }

        /// <summary>
        /// Copies the mixer's three ratio properties when the struct is built, so later changes on
        /// the mixer reach an entity only when a new component is built and set.
        /// </summary>
        public AssistanceInputControllersMixingComponentData(AssistanceInputControllerMixer inputControllerMixer)
        {
            this.throttleAssistanceRatio    = inputControllerMixer.ThrottleAssistanceRatio;
            this.brakingAssistanceRatio     = inputControllerMixer.BrakingAssistanceRatio;
            this.steeringAssistanceRatio    = inputControllerMixer.SteeringAssistanceRatio; 
        }
    }
}
