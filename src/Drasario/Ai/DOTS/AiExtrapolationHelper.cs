/*
 * Advances a pose (position and rotation) together with its linear and angular velocity and
 * acceleration forward in time in fixed sub-steps, and turns the result into a unit-scale
 * transform matrix. ComputeMatrixExtrapolationData produces the matrix: it advances the parameters
 * by the gap between the last and current times and stamps the matrix with the current time. Three
 * stepping variants share one loop shape: full acceleration, velocity only, and rotation only.
 * Each variant updates the parameters struct in place through ref, so a caller that needs the
 * starting state must keep its own copy.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public static class AiExtrapolationHelper
    {
        public static void ComputeMatrixExtrapolationData(
            float                          extrapolationTimeStep,
            float                          currentExtrapolationTime, 
            float                          lastExtrapolationTime,
            ref MatrixExtrapolationParameters extrapolationParameters,
            out MatrixExtrapolationData    extrapolatedData
        )
        {
            // A current time of exactly zero means no time has passed yet, so the matrix is built
            // from the unchanged pose and stamped with time 0.
            if (currentExtrapolationTime == 0)
            {
                var matrix = float4x4.TRS
                (
                    extrapolationParameters.position,
                    extrapolationParameters.rotation,
                    new float3(1f)
                );
                
                extrapolatedData = new ( 0, matrix);
                
                return;
            }

            // Only the gap since the last extrapolation is simulated, on the assumption that the
            // parameters already hold the state at the last time; a zero or negative gap runs no
            // steps.
            var extrapolationTime = currentExtrapolationTime - lastExtrapolationTime;
            
            ExtrapolateMatrix(extrapolationTimeStep, extrapolationTime, ref extrapolationParameters);

            // Scale is fixed at 1, so the matrix holds only rotation and translation.
            var extrapolatedMatrix = float4x4.TRS
            (
                extrapolationParameters.position, 
                extrapolationParameters.rotation, 
                new float3(1f)
            );

            extrapolatedData = new ( currentExtrapolationTime, extrapolatedMatrix);
        }

        /// <summary>
        /// Simulates the elapsed time in slices of at most extrapolationTimeStep, where the last
        /// slice is the remainder. With a step of 0.1 and a time of 0.25, the slices are 0.1, 0.1
        /// and 0.05; the time goes 0.25, 0.15, 0.05, -0.05, and the loop then exits.
        /// </summary>
        public static void ExtrapolateMatrix
        (
            float                          extrapolationTimeStep,
            float                          extrapolationTime,
            ref MatrixExtrapolationParameters extrapolationParameters
        )
        {
            while (extrapolationTime > 0)
            {
                var currentTimeStep  = math.min(extrapolationTime, extrapolationTimeStep);
                // The half dt squared weight and the dt weight apply the constant-acceleration
                // kinematic formula within each slice.
                var accelerationTerm = 0.5f * currentTimeStep * currentTimeStep;
                var velocityTerm     = currentTimeStep;

                // The rotation for this slice comes from the angular change, alpha times half dt
                // squared plus omega times dt, read as XYZ Euler angles.
                var angularOrientation = quaternion.EulerXYZ(accelerationTerm * extrapolationParameters.angularAcceleration + velocityTerm * extrapolationParameters.angularVelocity);

                // The vectors are rotated with the body, so they stay relative to its new heading.
                // Acceleration is updated before velocity, and angular acceleration before angular
                // velocity, because each velocity line adds the already-rotated acceleration.
                extrapolationParameters.linearAcceleration  = math.rotate(angularOrientation, extrapolationParameters.linearAcceleration);
                extrapolationParameters.linearVelocity      = math.rotate(angularOrientation, extrapolationParameters.linearVelocity) + extrapolationParameters.linearAcceleration * velocityTerm;
                extrapolationParameters.angularAcceleration = math.rotate(angularOrientation, extrapolationParameters.angularAcceleration);
                extrapolationParameters.angularVelocity     = math.rotate(angularOrientation, extrapolationParameters.angularVelocity) + velocityTerm * extrapolationParameters.angularAcceleration;

                extrapolationParameters.rotation = math.mul(angularOrientation, extrapolationParameters.rotation);
                // Position uses the velocity already updated for this slice, not the velocity from
                // the start of the slice.
                extrapolationParameters.position += velocityTerm * extrapolationParameters.linearVelocity + accelerationTerm * extrapolationParameters.linearAcceleration;
                
                extrapolationTime -= extrapolationTimeStep;
            }
            
            // Normalising once after all slices removes the length drift that builds up from
            // repeated quaternion multiplication.
            extrapolationParameters.rotation = math.normalize(extrapolationParameters.rotation);
        }

        /// <summary>
        /// This is the same slicing as ExtrapolateMatrix, but the acceleration fields are neither
        /// read nor changed, so motion comes only from the velocities.
        /// </summary>
        public static void ExtrapolateMatrixNoAcceleration
        (
            float                             extrapolationTimeStep,
            float                             extrapolationTime,
            ref MatrixExtrapolationParameters extrapolationParameters
        )
        {
            while (extrapolationTime > 0)
            {
                var currentTimeStep  = math.min(extrapolationTime, extrapolationTimeStep);
                var velocityTerm     = currentTimeStep;
                
                var angularOrientation = quaternion.EulerXYZ(velocityTerm * extrapolationParameters.angularVelocity);

                extrapolationParameters.linearVelocity      = math.rotate(angularOrientation, extrapolationParameters.linearVelocity);
                extrapolationParameters.angularVelocity     = math.rotate(angularOrientation, extrapolationParameters.angularVelocity);

                extrapolationParameters.rotation = math.mul(angularOrientation, extrapolationParameters.rotation);
                extrapolationParameters.position += velocityTerm * extrapolationParameters.linearVelocity;
                
                extrapolationTime -= extrapolationTimeStep;
            }
            
            extrapolationParameters.rotation = math.normalize(extrapolationParameters.rotation);
        }

        /// <summary>
        /// Only the rotation and the angular velocity advance; position and linear velocity are
        /// left as they were.
        /// </summary>
        public static void ExtrapolateMatrixRotationNoAcceleration
        (
            float                             extrapolationTimeStep,
            float                             extrapolationTime,
            ref MatrixExtrapolationParameters extrapolationParameters
        )
        {
            while (extrapolationTime > 0)
            {
                var currentTimeStep  = math.min(extrapolationTime, extrapolationTimeStep);
                var velocityTerm     = currentTimeStep;
                
                var angularOrientation = quaternion.EulerXYZ(velocityTerm * extrapolationParameters.angularVelocity);

                extrapolationParameters.angularVelocity     = math.rotate(angularOrientation, extrapolationParameters.angularVelocity);

                extrapolationParameters.rotation = math.mul(angularOrientation, extrapolationParameters.rotation);
                
                extrapolationTime -= extrapolationTimeStep;
            }
            
            extrapolationParameters.rotation = math.normalize(extrapolationParameters.rotation);
        }
    }

    /// <summary>
    /// Runs the full-acceleration extrapolation through the job system. The job works on its own
    /// copy of inputParameters, so the result can be read only from outputParamaters after the job
    /// completes.
    /// </summary>
    [BurstCompile]
    public struct ExtrapolateMatrixJob : IJob
    {
        public float extrapolationTime;
        public float extrapolationTimeStep;
        public MatrixExtrapolationParameters inputParameters;
        public NativeArray<MatrixExtrapolationParameters> outputParamaters;

        public void Execute()
        {
            AiExtrapolationHelper.ExtrapolateMatrix(extrapolationTimeStep, extrapolationTime, ref inputParameters);
            // outputParamaters must have at least one element, because the final state is written
            // to index 0.
            outputParamaters[0] = inputParameters;
        }
    }
}
