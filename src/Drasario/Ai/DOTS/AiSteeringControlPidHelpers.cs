/*
 * Sets up and runs a PID controller that steers toward a target lateral deviation from a path.
 * Entities first get the PID data, an error-history buffer and, only when the settings blob
 * exists, its container, all through a command buffer. Each update clamps the current error,
 * derives the integral and derivative terms from the stored history, clamps the combined output,
 * and then appends the error, dropping the oldest entry once the configured count is reached. A
 * sibling method attaches the reaction-time components in the same way.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// This helpers is used for steering control systems using PIDs as an input.
    /// </summary>
    public static class AiSteeringControlPidHelpers
    {
        public const byte PID_STEERING_HISTORY_START_CAPACITY = 8;

        /// <summary>
        /// Add all necessary component data to the entity via an EntityCommandBuffer.
        /// This method will add all prerequisites to run steering control with PID.
        /// </summary>
        public static void AddSteeringPidComponentsToEntity(
            EntityCommandBuffer entityCommandBuffer,
            Entity entity,
            BlobAssetReference<PidSettingsBlob> pidSettingsBlob
        )
        {
            entityCommandBuffer.AddComponent<SteeringPidData>(entity);

            entityCommandBuffer.AddBuffer<SteeringPidErrorHistoryElement>(entity);

            // The settings container is added only for a created blob; UpdateSteeringPidData also
            // returns early when its container holds an uncreated reference.
            if (pidSettingsBlob.IsCreated)
            {
                entityCommandBuffer.AddComponent<SteeringPidSettingsBlobContainer>(entity, new SteeringPidSettingsBlobContainer
                {
                    blobReference = pidSettingsBlob
                });
            }
        }

        /// <summary>
        /// Mirrors the PID setup for reaction time: it adds the data component and the history
        /// buffer, and adds the controls settings container only when that blob is created.
        /// </summary>
        public static void AddReactionComponentsToEntity(EntityCommandBuffer entityCommandBuffer, Entity entity, BlobAssetReference<ControlsSettingsBlob> controlsSettingsBlob)
        {
            entityCommandBuffer.AddComponent<ReactionTimeData>(entity);

            entityCommandBuffer.AddBuffer<ReactionTimeHistoryElement>(entity);

            if (controlsSettingsBlob.IsCreated)
            {
                entityCommandBuffer.AddComponent<ControlsSettingsBlobContainer>(entity, new ControlsSettingsBlobContainer
                {
                    blobReference = controlsSettingsBlob
                });
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeSteeringPidError(
            float pathLateralDeviationTarget,
            float pathLateralDeviation,
            float2 errorRange)
        {
            // For example, a target of 0.5, a deviation of 2.0 and a range of (-1, 1) give an
            // error of -1.5, which is clamped to -1.
            var error = pathLateralDeviationTarget - pathLateralDeviation;
            return math.clamp(error, errorRange.x, errorRange.y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UpdateSteeringPidData(
            ref SteeringPidData steeringPidData,
            ref DynamicBuffer<SteeringPidErrorHistoryElement> steeringPidErrorHistory,
            float pathLateralDeviationTarget,
            float pathLateralDeviation,
            in SteeringPidSettingsBlobContainer steeringPidSettingsBlobContainer,
            float deltaTime)
        {
            if (!steeringPidSettingsBlobContainer.blobReference.IsCreated)
            {
                // Leaves the data and the history untouched, so the output keeps its previous
                // value.
                return;
            }

            ref var pidSettings = ref steeringPidSettingsBlobContainer.blobReference.Value;
            
            steeringPidData.error = ComputeSteeringPidError(pathLateralDeviationTarget, pathLateralDeviation, pidSettings.errorRange);
            var pidError = steeringPidData.error;

            var pidCoefficients = pidSettings.coefficients;
            // Both the integral and the derivative term read the history before the current error
            // is appended, so at this point it holds only past errors.
            var integralError = PidHelpers.ComputePidIntegralErrorAsMovingAverage(
                pidError,
                deltaTime,
                steeringPidErrorHistory.AsNativeArray(),
                pidSettings.integralErrorSettings
            );
            steeringPidData.integralError = integralError;

            var derivativeError = PidHelpers.ComputePidDerivativeErrorUsingHistory(
                pidError,
                deltaTime,
                steeringPidErrorHistory.AsNativeArray(),
                pidSettings.derivativeErrorSettings
            );

            var pidOutput = PidHelpers.ComputePidOutput(pidError, integralError, derivativeError, pidCoefficients);
            // Only the clamped value is stored; the raw PID sum is discarded.
            steeringPidData.output = math.clamp(pidOutput, pidSettings.outputRange.x, pidSettings.outputRange.y);

            // Remove first element if reach capacity
            if (steeringPidErrorHistory.Length == pidSettings.errorHistorySettings.maxValuesCount)
            {
                // Removing index 0 shifts the remaining errors down, so the buffer stays oldest
                // first; with a count of 3 and errors [a, b, c], a new error d gives [b, c, d].
                steeringPidErrorHistory.RemoveAt(0);
            }

            // Update error history
            steeringPidErrorHistory.Add(new SteeringPidErrorHistoryElement
            {
                value = pidError
            });
        }
    }
}
