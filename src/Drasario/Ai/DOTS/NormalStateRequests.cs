/*
 * Supplies the normal driving state's utility scorer as a Burst-compiled callback over the shared
 * AiFsmState. The scorer adds a fixed score from blob settings to a bonus for already being in the
 * state, and it writes a new target only when this beats the best bid so far. The public entry
 * forwards through the nested DirectCall class to the managed body, and a Compile method returns
 * an FsmStateDelegate pointer to it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AOT;
using Unity.Burst;
using Unity.Mathematics;
using Unity.Transforms;
using Random = Unity.Mathematics.Random;

namespace Drasario.Ai.DOTS
{
    [BurstCompile]
    public static partial class NormalStateRequests
    {
        /// <summary>
        /// Competes with other state scorers through TargetUtilityScore and TargetStateId on the
        /// same AiFsmState.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        internal static unsafe void ComputeNormalUtilityScoreManaged(AiFsmState* aiFsmState)
        {
            ref var settings = ref aiFsmState->NormalSettingsBlobAssetReference.Value;
            var fsmStateId = settings.commonStateSettingsData.aiFsmStateId;
            var isCurrentState = aiFsmState->CurrentStateId == fsmStateId;
            
            // Only bids when already in this state or when the transition table allows moving
            // here.
            if (isCurrentState || aiFsmState->TransitionsBlobAssetReference.Value.CanTransitionTo(aiFsmState->CurrentStateId, fsmStateId))
            {
                // With utilityScore 2 and bonus 0.5, the score is 2.5 while in this state and 2
                // otherwise, so the bonus gives the current state an edge over a rival with the
                // same score.
                var utilityScore = settings.utilityScore + (isCurrentState ? settings.commonStateSettingsData.activeStateUtilityBonus : 0.0f);
                
                // The strict comparison keeps an equal bid made earlier.
                if (aiFsmState->TargetUtilityScore < utilityScore)
                {
                    aiFsmState->TargetUtilityScore = utilityScore;
                    aiFsmState->TargetStateId = fsmStateId;
                }
            }
        }

        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        public static unsafe void ComputeNormalUtilityScore(AiFsmState* aiFsmState) => ComputeNormalUtilityScoreDirectCall.Invoke(aiFsmState);
        
        internal static partial class ComputeNormalUtilityScoreDirectCall
        {
            /// <summary>
            /// Runs the managed body: the compiled pointer wraps the public entry, which calls back here.
            /// </summary>
            public static unsafe void Invoke(AiFsmState* aiFsmState) => ComputeNormalUtilityScoreManaged(aiFsmState);

            /// <summary>
            /// Cached compiled address; zero until first requested.
            /// </summary>
            private static nint Pointer;
            
            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref nint pointer)
            {
                // BurstDiscard removes this lazy compile from Burst code, so the cache fills only
                // from managed callers.
                if (Pointer == 0)
                    Pointer = (nint) BurstCompiler.CompileFunctionPointer<ComputeNormalUtilityScoreDelegate>(ComputeNormalUtilityScore).Value;
                
                pointer = Pointer;
            }
            
            private static nint GetFunctionPointer()
            {
                nint functionPointer = 0;
                GetFunctionPointerDiscard(ref functionPointer);
                return functionPointer;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void ComputeNormalUtilityScoreDelegate(AiFsmState* aiFsmState);

        /// <summary>
        /// Compiles a new FsmStateDelegate pointer on each call.
        /// </summary>
        public static unsafe FunctionPointer<FsmStateDelegate> CompileNormalUtilityScoreFunctionPointer()
        {
            return BurstCompiler.CompileFunctionPointer<FsmStateDelegate>(ComputeNormalUtilityScore);
        }
    }
}
