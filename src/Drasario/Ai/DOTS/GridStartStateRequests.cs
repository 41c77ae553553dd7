/*
 * Supplies the grid-start state of the AI state machine as Burst-compiled callbacks that all read
 * and write one shared AiFsmState through a pointer. Entering the state seeds the lateral
 * deviation target, exiting and updating do nothing, and the utility scorer bids for this state
 * only while race time stays within a configured limit. Each public entry forwards through a
 * nested DirectCall class to its Managed body, which does the real work. A heatmap influence
 * function peaks at the middle of an index range and tapers to a floor. The Compile methods return
 * FsmStateDelegate function pointers built from the public entries.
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
    public static partial class GridStartStateRequests
    {
        /// <summary>
        /// Holds the car on its current line when the state starts, so the first frames of the
        /// state ask for no lateral move.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        internal static unsafe void ExecuteGridStartEnterStateManaged(AiFsmState* aiFsmState)
        {
            // Both value and previousValue take the current deviation, so anything blending from
            // previous to target sees zero change on entry.
            aiFsmState->PathLateralDeviationTarget = new PathLateralDeviationTarget
            {
                value = aiFsmState->PathLateralDeviation.value,
                previousValue = aiFsmState->PathLateralDeviation.value
            };
        }

        /// <summary>
        /// Public entry compiled by Burst; it forwards to the Managed body through the DirectCall
        /// class.
        /// </summary>
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        public static unsafe void ExecuteGridStartEnterState(AiFsmState* aiFsmState) => ExecuteGridStartEnterStateDirectCall.Invoke(aiFsmState);

        /// <summary>
        /// Exit needs no cleanup, because the entry step changes only the lateral target, which the
        /// next state replaces.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        internal static unsafe void ExecuteGridStartExitStateManaged(AiFsmState* aiFsmState)
        {
        }

        /// <summary>
        /// Public exit entry; it forwards like the others so that every state callback has the same
        /// shape.
        /// </summary>
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        public static unsafe void ExecuteGridStartExitState(AiFsmState* aiFsmState) => ExecuteGridStartExitStateDirectCall.Invoke(aiFsmState);

        /// <summary>
        /// Bids for this state by raising TargetUtilityScore and TargetStateId on the shared
        /// AiFsmState when its score beats the best score so far, so other scorers called on the
        /// same state compete through these two fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        internal static unsafe void ComputeGridStartUtilityScoreManaged(AiFsmState* aiFsmState)
        {
            ref var settings = ref aiFsmState->GridStartBlobAssetReference.Value;
            var fsmStateId = settings.commonStateSettingsData.aiFsmStateId;
            // Only bids when already in this state or when the transition table allows moving here
            // from the current state.
            if (aiFsmState->CurrentStateId == fsmStateId || aiFsmState->TransitionsBlobAssetReference.Value.CanTransitionTo(aiFsmState->CurrentStateId, fsmStateId))
            {
                // The bonus applies whether or not this is the current state, and only up to
                // maxStateDuration; for example, with bonus 5 and limit 3, the score is 5 at
                // elapsed time 2 and 0 at 4.
                var utilityScore = aiFsmState->RaceElapsedTime <= settings.maxStateDuration ? settings.commonStateSettingsData.activeStateUtilityBonus : 0.0f;

                // The strict comparison lets an earlier scorer keep a tie, and a score of 0 never
                // displaces a target already at 0 or above.
                if (aiFsmState->TargetUtilityScore < utilityScore)
                {
                    aiFsmState->TargetUtilityScore = utilityScore;
                    aiFsmState->TargetStateId = fsmStateId;
                }
            }
        }

        /// <summary>
        /// Public scoring entry compiled by Burst.
        /// </summary>
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        public static unsafe void ComputeGridStartUtilityScore(AiFsmState* aiFsmState) => ComputeGridStartUtilityScoreDirectCall.Invoke(aiFsmState);

        /// <summary>
        /// The grid start holds the lateral target seeded on entry, so there is nothing to update.
        /// </summary>
        internal static unsafe void UpdateGridStartStateManaged(AiFsmState* aiFsmState)
        {
        }

        /// <summary>
        /// Public update entry; it forwards to the empty managed body.
        /// </summary>
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(FsmStateDelegate))]
        public static unsafe void UpdateGridStartState(AiFsmState* aiFsmState) => UpdateGridStartStateDirectCall.Invoke(aiFsmState);

        /// <summary>
        /// Returns a heatmap influence for one cell in the range startIndex to endIndex, highest at
        /// the middle cell. The width argument does not enter the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(HeatmapElementRegistered.InfluenceComputationMethod))]
        internal static float ComputeInfluenceManaged(float maxInfluence, int index, float width, int startIndex, int endIndex)
        {
            // The difference is split in half with integer division, so for the range 0 to 9 the
            // middle index is 4.
            var totalLength = endIndex - startIndex;
            var middleIndex = startIndex + totalLength / 2;
            // Distance in cells from the middle, on either side.
            var length = math.abs(middleIndex - index);
            var diminuationFactor = 0.005f;
            // The floor is two thirds of the peak; for a peak of 3 it is 2.
            var minInfluence = maxInfluence - maxInfluence / 3.0f;
            
            if (index == middleIndex)
                return maxInfluence;
            
            // Each cell of distance takes away 0.005; with a peak of 3 and the middle at 5, index
            // 2 gives 3 - 0.015 = 2.985.
            var influence = maxInfluence - length * diminuationFactor;

            // Clamps to the floor, which a peak of 3 only reaches beyond 200 cells from the
            // middle.
            influence = math.max(minInfluence, influence);
            
            return influence;
        }

        /// <summary>
        /// Private entry matching the heatmap's InfluenceComputationMethod signature.
        /// </summary>
        [BurstCompile]
        [AOT.MonoPInvokeCallback(typeof(HeatmapElementRegistered.InfluenceComputationMethod))]
        private static float ComputeInfluence(float maxInfluence, int index, float width, int startIndex, int endIndex) => ComputeInfluenceDirectCall.Invoke(maxInfluence, index, width, startIndex, endIndex);
        
        internal static partial class ExecuteGridStartEnterStateDirectCall
        {
            /// <summary>
            /// Runs the managed body: the compiled pointer wraps the public entry, which calls back here.
            /// </summary>
            public static unsafe void Invoke(AiFsmState* aiFsmState) => ExecuteGridStartEnterStateManaged(aiFsmState);

            /// <summary>
            /// Caches the compiled address; zero means not compiled yet.
            /// </summary>
            private static nint Pointer;
            
            /// <summary>
            /// BurstDiscard strips this body from Burst-compiled code, so callers there get the
            /// zero the caller set up.
            /// </summary>
            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref nint pointer)
            {
                // Compiles once on first use and reuses the cached address afterwards.
                if (Pointer == 0)
                    Pointer = (nint) BurstCompiler.CompileFunctionPointer<ExecuteGridStartEnterStateDelegate>(ExecuteGridStartEnterState).Value;
                
                pointer = Pointer;
            }
            
            /// <summary>
            /// Starts at zero so that the result stays zero when the discarded method does not run.
            /// </summary>
            private static nint GetFunctionPointer()
            {
                nint functionPointer = 0;
                GetFunctionPointerDiscard(ref functionPointer);
                return functionPointer;
            }
        }

        internal static partial class ExecuteGridStartExitStateDirectCall
        {
            public static unsafe void Invoke(AiFsmState* aiFsmState) => ExecuteGridStartExitStateManaged(aiFsmState);

            /// <summary>
            /// Cached address for the exit entry, filled on first use just like the enter cache.
            /// </summary>
            private static nint Pointer;
            
            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref nint pointer)
            {
                if (Pointer == 0)
                    Pointer = (nint) BurstCompiler.CompileFunctionPointer<ExecuteGridStartExitStateDelegate>(ExecuteGridStartExitState).Value;
                
                pointer = Pointer;
            }
            
            private static nint GetFunctionPointer()
            {
                nint functionPointer = 0;
                GetFunctionPointerDiscard(ref functionPointer);
                return functionPointer;
            }
        }

        internal static partial class ComputeGridStartUtilityScoreDirectCall
        {
            public static unsafe void Invoke(AiFsmState* aiFsmState) => ComputeGridStartUtilityScoreManaged(aiFsmState);

            /// <summary>
            /// Cached address for the scoring entry; zero until first requested.
            /// </summary>
            private static nint Pointer;
            
            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref nint pointer)
            {
                if (Pointer == 0)
                    Pointer = (nint) BurstCompiler.CompileFunctionPointer<ComputeGridStartUtilityScoreDelegate>(ComputeGridStartUtilityScore).Value;
                
                pointer = Pointer;
            }
            
            private static nint GetFunctionPointer()
            {
                nint functionPointer = 0;
                GetFunctionPointerDiscard(ref functionPointer);
                return functionPointer;
            }
        }

        internal static partial class UpdateGridStartStateDirectCall
        {
            public static unsafe void Invoke(AiFsmState* aiFsmState) => UpdateGridStartStateManaged(aiFsmState);

            /// <summary>
            /// Cached address for the update entry; zero until first requested.
            /// </summary>
            private static nint Pointer;
            
            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref nint pointer)
            {
                if (Pointer == 0)
                    Pointer = (nint) BurstCompiler.CompileFunctionPointer<UpdateGridStartStateDelegate>(UpdateGridStartState).Value;
                
                pointer = Pointer;
            }
            
            private static nint GetFunctionPointer()
            {
                nint functionPointer = 0;
                GetFunctionPointerDiscard(ref functionPointer);
                return functionPointer;
            }
        }

        internal static partial class ComputeInfluenceDirectCall
        {
            /// <summary>
            /// Passes all five arguments unchanged to the managed influence body.
            /// </summary>
            public static float Invoke(float maxInfluence, int index, float width, int startIndex, int endIndex) => ComputeInfluenceManaged(maxInfluence, index, width, startIndex, endIndex);

            private static nint Pointer;
            
            [BurstDiscard]
            private static void GetFunctionPointerDiscard(ref nint pointer)
            {
                if (Pointer == 0)
                    Pointer = (nint) BurstCompiler.CompileFunctionPointer<ComputeInfluenceDelegate>(ComputeInfluence).Value;
                
                pointer = Pointer;
            }
            
            private static nint GetFunctionPointer()
            {
                nint functionPointer = 0;
                GetFunctionPointerDiscard(ref functionPointer);
                return functionPointer;
            }
        }

        /// <summary>
        /// The Cdecl delegates give CompileFunctionPointer the unmanaged signature of each entry.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void ExecuteGridStartEnterStateDelegate(AiFsmState* aiFsmState);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void ExecuteGridStartExitStateDelegate(AiFsmState* aiFsmState);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void ComputeGridStartUtilityScoreDelegate(AiFsmState* aiFsmState);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void UpdateGridStartStateDelegate(AiFsmState* aiFsmState);

        /// <summary>
        /// The only delegate that returns a value; its parameters match ComputeInfluence exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate float ComputeInfluenceDelegate(float maxInfluence, int index, float width, int startIndex, int endIndex);

        /// <summary>
        /// Each call compiles a fresh FsmStateDelegate pointer to the public entry; these methods
        /// do not read the cached DirectCall addresses.
        /// </summary>
        public static unsafe FunctionPointer<FsmStateDelegate> CompileExecuteGridStartEnterStateFunctionPointer()
        {
            return BurstCompiler.CompileFunctionPointer<FsmStateDelegate>(ExecuteGridStartEnterState);
        }

        public static unsafe FunctionPointer<FsmStateDelegate> CompileExecuteGridStartExitStateFunctionPointer()
        {
            return BurstCompiler.CompileFunctionPointer<FsmStateDelegate>(ExecuteGridStartExitState);
        }

        public static unsafe FunctionPointer<FsmStateDelegate> CompileGridStartUtilityScoreFunctionPointer()
        {
            return BurstCompiler.CompileFunctionPointer<FsmStateDelegate>(ComputeGridStartUtilityScore);
        }

        /// <summary>
        /// The update pointer compiles the public update entry, which forwards to the empty body.
        /// </summary>
        public static unsafe FunctionPointer<FsmStateDelegate> CompileUpdateGridStartFunctionPointer()
        {
            return BurstCompiler.CompileFunctionPointer<FsmStateDelegate>(UpdateGridStartState);
        }
    }
}
