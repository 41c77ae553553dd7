using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// General overtaking progression data related to the "Overtaking" state
    /// </summary>
    public struct OvertakingProgressionData : IComponentData
    {
        /// <summary>
        /// Register if the ai is allowed to overtake or not.
        /// No overtaking when it is in the middle of an action that should not be interrupted.
        /// Or when it is no good for the strategy.
        /// </summary>
        public bool isOvertakingAllowed;

        /// <summary>
        /// Deviation range of the best overtake order selected
        /// </summary>
        public float2 overtakingCorridorLateralDeviationRange;

        /// <summary>
        /// Refined Deviation range of the best overtake order selected
        /// </summary>
        public float2 refinedOvertakingCorridorLateralDeviationRange;

        /// <summary>
        /// Says if the ai is currently using the "Used Overtaking Corridor" to decide on what to do depending on the lateral deviation
        /// </summary>
        public bool isUsingOvertakingCorridor;

        /// <summary>
        /// Detailed state of the overtake. The current step the ai is in while overtaking.
        /// </summary>
        public OvertakingSubState overtakingSubState;

        /// <summary>
        /// Overtaking Corridor Width (m)
        /// </summary>
        public float OvertakingCorridorWidth =>
            overtakingCorridorLateralDeviationRange.y - overtakingCorridorLateralDeviationRange.x;

        /// <summary>
        /// Overtaking Corridor Center Lateral Deviation (m)
        /// </summary>
        public float OvertakingCorridorCenterLateralDeviation =>
            (overtakingCorridorLateralDeviationRange.y + overtakingCorridorLateralDeviationRange.x) * 0.5f;


        /// <summary>
        /// Refined Overtaking Corridor Width (m)
        /// </summary>
        public float RefinedOvertakingCorridorWidth =>
            refinedOvertakingCorridorLateralDeviationRange.y -
            refinedOvertakingCorridorLateralDeviationRange.x;

        /// <summary>
        /// Refined Overtaking Corridor Center Lateral Deviation (m)
        /// </summary>
        public float RefinedOvertakingCorridorCenterLateralDeviation =>
            (refinedOvertakingCorridorLateralDeviationRange.y + refinedOvertakingCorridorLateralDeviationRange.x) * 0.5f;

        /// <summary>
        /// Change the overtaking sub state.
        /// </summary>
        /// <param name="newState"></param>
        public void ChangeSubState(OvertakingSubState newState)
        {
            // Leaving the corridor is tied to these three states so that a car which waits,
            // cancels or resets never keeps steering by a stale corridor. Every other state leaves
            // the flag as it is, so starting to use the corridor again needs an explicit
            // StartUsingOvertakingCorridor call.
            if (newState == OvertakingSubState.Waiting ||
                newState == OvertakingSubState.Cancelled ||
                newState == OvertakingSubState.None)
                StopUsingOvertakingCorridor(); // Stopping using corridor early if the overtaking sub state change to one of these
            // The state is written after the corridor flag is cleared. Setting the same state
            // twice is harmless, because the method checks only the new state and never the old
            // one.
            overtakingSubState = newState;
        }

        /// <summary>
        /// Indicates that the AI's is using the overtaking corridor to change its driving behaviour
        /// </summary>
        public void StartUsingOvertakingCorridor()
        {
            // Only the flag changes here. The corridor ranges must already hold the chosen order's
            // deviations before this is called, or the car steers by whatever values are stored.
            isUsingOvertakingCorridor = true;
        }

        /// <summary>
        /// Indicates that the AI's is no longer using the overtaking corridor but the default
        /// </summary>
        public void StopUsingOvertakingCorridor()
        {
            // The corridor ranges are kept when the flag is cleared, so they stay readable until a
            // later order overwrites them.
            isUsingOvertakingCorridor = false;
        }
    }
}
