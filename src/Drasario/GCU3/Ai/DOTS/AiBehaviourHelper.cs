using Drasario.Ai.DOTS;
using Drasario.Common;
using Drasario.Vehicle.DOTS;

namespace Drasario.GCU3.Ai.DOTS
{
    /// <summary>
    /// The motion data of a <see cref="MotionDataContainer"/> that a speed control reads.
    /// </summary>
    public enum MotionOption
    {
        GlobalLevel,
        BrakingLevel
    }

    public static class AiBehaviourHelper
    {
        /// <summary>
        /// Pedal positions that hold a target speed: the target is <paramref name="speedProportionReference"/>
        /// of the reference speed <paramref name="maxSpeedKph"/>, which, when zero, is set to the top
        /// speed of the chosen motion data. No current speed is given, so the pedals are the ones at
        /// which the engine neither speeds up nor slows the car at the target speed: above it the car
        /// slows, below it the car speeds up. Without motion data both pedals are zero.
        /// </summary>
        public static void ComputeSpeedControlWithTargetSpeed(float speedProportionReference, MotionOption motionOption,
            in MotionDataContainer motionDataContainer, in SteeringTargetData steeringTargetData,
            in DrivingSettingsBlobContainer drivingSettingsBlobContainer, ref float maxSpeedKph,
            out float accelerator, out float brake)
        {
            NativeMotionData motionData = motionOption == MotionOption.BrakingLevel
                ? motionDataContainer.brakingLevelMotionData
                : motionDataContainer.globalLevelMotionData;
            if (!motionData.IsCreated)
            {
                accelerator = 0f;
                brake = 0f;
                return;
            }

            if (maxSpeedKph == 0f)
            {
                ref var motionDataVelocities = ref motionData.motionDataBlob.Value.motionDataVelocities;
                maxSpeedKph = motionDataVelocities[motionDataVelocities.Length - 1] * Constants.MpsToKmph;
            }

            float targetVelocity = speedProportionReference * maxSpeedKph * Constants.KmphToMps;
            MotionDataAnalysisHelpers.TryComputeVelocityControls(targetVelocity, targetVelocity,
                drivingSettingsBlobContainer.blobReference.Value.defaultDrivingData.defaultTimeToReachVelocity,
                ref motionData, out accelerator, out brake);
        }
    }
}
