/*
 * Defines the FSM data an AI entity carries and helpers that attach it through an
 * EntityCommandBuffer. AddFSMComponents must be recorded before AddStateToFSM for the same entity,
 * since the latter appends to the AiFsmFunctions buffer the former adds; both take effect only at
 * playback. Each state contributes one buffer element holding its id and four Burst function
 * pointers. AiFsmStateId wraps a byte with value equality, and AiFsmTransitionsBlob keeps parallel
 * arrays of source states and permitted targets that CanTransitionTo searches.
 */
#region DEPENDENCIES

using System;
using Unity.Burst;
using Unity.Entities;

#endregion

namespace Drasario.Ai.DOTS
{
    #region TYPES

    public static class AiFsmRequests
    {
        #region Static Methods

        /// <summary>
        /// fsmState starts as default, so every field except the transitions blob and the start
        /// state is zeroed.
        /// </summary>
        public static void AddFSMComponents(Entity entity, EntityCommandBuffer entityCommandBuffer, BlobAssetReference<AiFsmTransitionsBlob> fsmTransitionsBlob, byte defaultStateId)
        {
            AiFsmState fsmState = default;
            fsmState.TransitionsBlobAssetReference = fsmTransitionsBlob;
            fsmState.StartStateId = new AiFsmStateId(defaultStateId);

            // The buffer starts empty; each later AddStateToFSM call appends one state to it.
            entityCommandBuffer.AddBuffer<AiFsmFunctions>(entity);
            entityCommandBuffer.AddComponent(entity, fsmState);
        }

        /// <summary>
        /// Only the utility function is required; the enter, exit and update pointers default to an
        /// uncreated FunctionPointer.
        /// </summary>
        public static void AddStateToFSM(Entity entity, EntityCommandBuffer entityCommandBuffer,
            byte stateId,
            FunctionPointer<FsmStateDelegate> utilityScoreFunction,
            FunctionPointer<FsmStateDelegate> enterFunction = default,
            FunctionPointer<FsmStateDelegate> exitFunction = default,
            FunctionPointer<FsmStateDelegate> updateFunction = default)
        {
            AiFsmStateId aiFsmStateId = new AiFsmStateId(stateId);
            // The constructor takes the utility function last, unlike this method's parameter
            // order.
            AiFsmFunctions aiFsmFunctions = new AiFsmFunctions(aiFsmStateId, enterFunction, exitFunction, updateFunction, utilityScoreFunction);
            // Nothing checks for an existing stateId, so adding one state twice yields two
            // elements.
            entityCommandBuffer.AppendToBuffer(entity, aiFsmFunctions);
        }

        #endregion
    }

    /// <summary>
    /// Value-type id for a state, compared only by its byte.
    /// </summary>
    public readonly struct AiFsmStateId : IEquatable<AiFsmStateId>
    {
        #region Properties

        /// <summary>
        /// Id 0 is NONE, so a state built with id 0 compares equal to NONE.
        /// </summary>
        public static readonly AiFsmStateId NONE = new AiFsmStateId((byte)0);

        public readonly byte value;

        #endregion

        #region Constructors

        public AiFsmStateId(byte id)
        {
            value = id;
        }

        /// <summary>
        /// The cast keeps the low byte: 256 becomes 0 (NONE) and 300 becomes 44.
        /// </summary>
        public AiFsmStateId(int id)
        {
            value = (byte)id;
        }

        #endregion

        #region Methods

        public bool Equals(AiFsmStateId other)
        {
            return value == other.value;
        }

        public override bool Equals(object obj)
        {
            // A boxed object of any other type compares unequal instead of throwing.
            return obj is AiFsmStateId && Equals((AiFsmStateId)obj);
        }

        /// <summary>
        /// Hash depends only on value, consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            // ReSharper disable once NonReadonlyMemberInGetHashCode
            return -1584136870 + value.GetHashCode();
        }

        #endregion

        public static bool operator ==(AiFsmStateId x, AiFsmStateId y)
        {
            return x.value == y.value;
        }

        public static bool operator !=(AiFsmStateId x, AiFsmStateId y)
        {
            return x.value != y.value;
        }
    }

    /// <summary>
    /// One element per registered state; StateId identifies which state the pointers serve.
    /// </summary>
    public readonly struct AiFsmFunctions : IBufferElementData
    {
        #region Properties

        public readonly AiFsmStateId StateId;
        public readonly FunctionPointer<FsmStateDelegate> EnterFunction;
        public readonly FunctionPointer<FsmStateDelegate> ExitFunction;
        public readonly FunctionPointer<FsmStateDelegate> UpdateFunction;
        public readonly FunctionPointer<FsmStateDelegate> UtilityFunction;

        #endregion

        #region Constructors

        public AiFsmFunctions(AiFsmStateId stateId,
            FunctionPointer<FsmStateDelegate> enterFunction,
            FunctionPointer<FsmStateDelegate> exitFunction,
            FunctionPointer<FsmStateDelegate> updateFunction,
            FunctionPointer<FsmStateDelegate> utilityFunction)
        {
            StateId = stateId;
            EnterFunction = enterFunction;
            ExitFunction = exitFunction;
            UpdateFunction = updateFunction;
            UtilityFunction = utilityFunction;
        }

        #endregion
    }

    /// <summary>
    /// transitions[i] lists the targets allowed from transitionFromStates[i], so both arrays must
    /// have the same length and order.
    /// </summary>
    public struct AiFsmTransitionsBlob
    {
        #region Properties

        public BlobArray<AiFsmStateId> transitionFromStates;
        public BlobArray<StateTransitions> transitions;

        #endregion

        #region Methods

        //* This function is quite naive as a first approach but is executed only when the State of an Ai is changed, and in total (by
        //* turn) in average there are usually not more than 20 AI behaviours that are going to require a state change, and overall
        //* there are no more than 10 states max, so not much work to do...

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public bool CanTransitionTo(AiFsmStateId fromStateId, AiFsmStateId toStateId)
        {
            // With transitionFromStates [1, 2] and transitions[1] = [3], CanTransitionTo(2, 3)
            // finds index 1 and returns true, while CanTransitionTo(4, 3) gets -1 and returns
            // false; staying in the same state is allowed only if listed.
            int transitionsIndex = GetTransitionsIndex(fromStateId);
            if (transitionsIndex > -1)
            {
                ref BlobArray<AiFsmStateId> availableTransitions = ref transitions[transitionsIndex].availableTransitions;

                int availableTransitionsCount = availableTransitions.Length;
                for (int i = 0; i < availableTransitionsCount; ++i)
                {
                    if (availableTransitions[i] == toStateId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private int GetTransitionsIndex(AiFsmStateId stateId)
        {
            // Returns the first match, so a repeated source state makes later entries unreachable.
            int transitionFromStatesCount = transitionFromStates.Length;
            for (int i = 0; i < transitionFromStatesCount; ++i)
            {
                if (transitionFromStates[i] == stateId)
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion
    }

    #endregion
}
