using System.Runtime.CompilerServices;
using AOT;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// State requests related to the overtaking.
    /// </summary>
    [BurstCompile]
    public static class OvertakingStateRequests
    {
        /// <summary>
        /// Overtaking : computes the utility score.
        /// </summary>
        /// <param name="aiFsmState"></param>
        [BurstCompile, MonoPInvokeCallback(typeof(FsmStateDelegate))]
        public static unsafe void ComputeOvertakingUtilityScore(AiFsmState* aiFsmState)
        {
            // The settings are read by reference so the blob is not copied. The blob reference
            // must be created and not yet disposed when this runs.
            ref var overtakingSettings = ref aiFsmState->OvertakingBlobAssetReference.Value;
            var overtakingStateId = overtakingSettings.commonStateSettingsData.aiFsmStateId;
            var currentState = aiFsmState->CurrentStateId;

            // Overtaking that is already the current state skips the transition check and gets the
            // active-state bonus, which keeps an ongoing overtake from losing to a state with a
            // nearly equal score.
            var isCurrentStateOvertaking = currentState == overtakingStateId;

            // Condition 1 : Check if the transition towards the overtaking state is possible (or if it's the current state)
            if (!isCurrentStateOvertaking && !aiFsmState->TransitionsBlobAssetReference.Value.CanTransitionTo(aiFsmState->CurrentStateId, overtakingStateId) )
                return;

            // These raw pointers must point to live DynamicBuffers of the same entity for the
            // whole call. A stale pointer is not detected here.
            var overtakingTargetDatas = (DynamicBuffer<OvertakingTargetData>*)aiFsmState->OvertakingTargetDataPtr.ToPointer();
            var overtakingCandidateDatas = (DynamicBuffer<OvertakingCandidateData>*)aiFsmState->OvertakingCandidateDataPtr.ToPointer();

            // Both branches currently give the same value, because the ongoing score just forwards
            // to the considered score, so the bonus below is the only difference.
            var computedScore = isCurrentStateOvertaking
                ? ComputeOngoingOvertakingUtilityScore(*overtakingCandidateDatas, *overtakingTargetDatas)
                : ComputeConsideredOvertakingUtilityScore(*overtakingCandidateDatas);

            // The bonus is added after the score is computed. With no candidates at all, an
            // ongoing overtake still scores exactly the bonus.
            computedScore += isCurrentStateOvertaking ? overtakingSettings.commonStateSettingsData.activeStateUtilityBonus : 0;

            // This is a strict comparison, so on a tie the state that registered its score earlier
            // stays the target. Several state requests are expected to write into the same
            // TargetUtilityScore field in turn.
            if (aiFsmState->TargetUtilityScore < computedScore)
            {
                aiFsmState->TargetUtilityScore = computedScore;
                aiFsmState->TargetStateId = overtakingStateId;
            }
        }

        /// <summary>
        /// Compiles the overtaking utility score computation as a burst function pointer.
        /// </summary>
        /// <returns>The compiled function pointer.</returns>
        public static unsafe FunctionPointer<FsmStateDelegate> CompileOvertakingUtilityScoreFunctionPointer()
        {
            // Each call compiles a new function pointer. The caller should keep the result rather
            // than compile it every frame.
            return BurstCompiler.CompileFunctionPointer<FsmStateDelegate>(ComputeOvertakingUtilityScore);
        }

        /// <summary>
        /// Indicate in what relative situation the ai is in. Are they a candidate relative to others, are they urgently in need to check if ai can overkate, do they have ai in sight or not close enough
        /// </summary>
        /// <param name="overtakingCandidateDatas"></param>
        /// <returns>The considered score for the overtaking (should overtake or not)</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float ComputeConsideredOvertakingUtilityScore(DynamicBuffer<OvertakingCandidateData> overtakingCandidateDatas)
        {
            // Starting from 0 means an empty buffer, or one where every TTC is negative, gives a
            // score of 0. A score of 0 never beats any non-negative TargetUtilityScore.
            float consideredScore = 0;
            // This caps 1/ttc so that a TTC close to zero cannot give an unbounded or infinite
            // score. Any TTC at or below 0.01 s reaches the cap.
            const float maximumTtcRatio = 100f;

            for (int i = 0, length = overtakingCandidateDatas.Length; i < length; i++)
            {
                float ttc = overtakingCandidateDatas[i].timeToCollision;
                // A negative TTC is taken to mean the cars are not closing, so those candidates
                // are left out. A NaN TTC also fails this test and is skipped.
                if (ttc >= 0) //Only took in account candidate with a positive TTC
                {
                    // The score is the inverse of TTC. For example, a TTC of 4 s gives 0.25, 0.5 s
                    // gives 2, and 0.001 s is clamped to 100. Zero is handled on its own to avoid
                    // dividing by zero.
                    var ttcRatio = ttc == 0 ? maximumTtcRatio : math.min(1 / ttc, maximumTtcRatio);
                    // Only the single most urgent candidate sets the score; the other candidates
                    // are not added to it.
                    if (ttcRatio > consideredScore)
                    {
                        consideredScore = ttcRatio;
                    }
                }
            }

            return consideredScore;
        }

        /// <summary>
        /// Compute the score when ai is actively overtaking.
        /// </summary>
        /// <param name="overtakingCandidateDatas"></param>
        /// <param name="overtakingTargetDatas"></param>
        /// <returns>The computed score for ongoing overtaking action.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float ComputeOngoingOvertakingUtilityScore(DynamicBuffer<OvertakingCandidateData> overtakingCandidateDatas, DynamicBuffer<OvertakingTargetData> overtakingTargetDatas)
        {
            // The target buffer is accepted but not read, so an ongoing overtake is scored only by
            // candidate TTC, exactly like a considered one.
            return  ComputeConsideredOvertakingUtilityScore(overtakingCandidateDatas);
        }
    }
}
