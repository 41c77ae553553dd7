/*
 * Turns the FSM part of DefaultAiCreationParameters into ECS data on the AI entity through an
 * entity command buffer. The public Build filters the parameter type, and the private Build
 * requires the FSM transitions blob before doing anything else. Four helpers each look up one
 * state's settings blob by its StateId. When the blob is found, they store the reference in a
 * shared AiFsmState value and append one AiFsmFunctions entry to a buffer on the entity.
 * AiFsmState, with its start state set, is added to the entity only after all four helpers have
 * run.
 */
using Drasario.Ai.DOTS;
using Drasario.Core.DOTS;
using Unity.Burst;
using Unity.Entities;

namespace Drasario.Racing.Ai.DOTS
{
    /// <summary>
    ///     A "IAiFactoryBuilder" used to build the "FsmStructure" 
    /// </summary>
    /// <seealso cref="IAiFactoryBuilder" />
    public class DefaultAiFsmFactoryBuilder : IAiFactoryBuilder
    {
        /// <summary>
        ///     Create a "IAiFactoryBuilder" used to build the Ai "FsmStructure" .
        /// </summary>
        public DefaultAiFsmFactoryBuilder()
        {
        }

        /// <summary>
        /// Accepts any creation parameters, but only DefaultAiCreationParameters produce FSM data;
        /// any other type, including null, leaves the entity untouched.
        /// </summary>
        public override void Build(EntityCommandBuffer entityCommandBuffer, IAiCreationParameters creationParameters,
            in BuiltAiInfo builtAiInfo)
        {
            if (creationParameters is DefaultAiCreationParameters defaultAiCreationParameters)
            {
                // Copied into a local because the explicit in modifier at the call below needs a
                // variable, not a property read.
                var fsmCreationParameters = defaultAiCreationParameters.FsmCreationParameters;
                Build(entityCommandBuffer, in builtAiInfo, in fsmCreationParameters);
            }
        }

          /// <summary>
          /// If no transitions blob is registered under FsmStructureId, nothing is added: no
          /// function buffer and no AiFsmState component.
          /// </summary>
          private void Build(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in DefaultAiFsmCreationParameters fsmCreationParameters)
        {
            if (BlobAssetManager.Instance.TryGetBlobAssetReference<AiFsmTransitionsBlob>(fsmCreationParameters.FsmStructureId, out BlobAssetReference<AiFsmTransitionsBlob> transitionBlobAssetReference))
            {
                // Built on the stack and filled in by ref by the helpers below; each of its state
                // blob references is set only when that state's settings blob exists.
                var aiFsmState = new AiFsmState
                {
                    TransitionsBlobAssetReference = transitionBlobAssetReference
                };

                // The buffer is created before any state is added so each helper can append to it.
                // Entries land in the order normal, assistance, overtaking, grid start, skipping
                // any state whose blob is missing; for example, with no assistance blob the buffer
                // holds three entries.
                var aiFSmFunctions = entityCommandBuffer.AddBuffer<AiFsmFunctions>(builtAiInfo.AiEntity);

                AddNormalStateComponents(ref aiFsmState, ref aiFSmFunctions, in fsmCreationParameters);
                AddAssistanceStateComponents(ref aiFsmState, ref aiFSmFunctions, in fsmCreationParameters);
                AddOvertakingStateComponents(ref aiFsmState, ref aiFSmFunctions, in fsmCreationParameters);
                AddGridStartStateComponents(ref aiFsmState, ref aiFSmFunctions, in fsmCreationParameters);
                // The start state is the pseudo-state id of the structure's default state, set
                // whether or not the helpers found their blobs.
                aiFsmState.StartStateId = new AiFsmStateId(fsmCreationParameters.DefaultPseudoStateId);

                // Added last because AddComponent records the struct's value at this call; adding
                // it earlier would lose the blob references and start state set afterwards.
                entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, aiFsmState);
            }
        }

        /// <summary>
        /// Normal state: stores the settings blob and appends an entry whose utility-score pointer
        /// is compiled, while update, enter and exit are built from IntPtr.Zero.
        /// </summary>
        private void AddNormalStateComponents(ref AiFsmState aiFsmState, ref DynamicBuffer<AiFsmFunctions> aiFsmFunctions, in DefaultAiFsmCreationParameters fsmCreationParameters)
        {
            // StateId is the state settings UniqueId cast to int by DefaultAiManager; a state type
            // absent from the FSM structure keeps a default StateId there.
            if (BlobAssetManager.Instance.TryGetBlobAssetReference<NormalStateSettingsBlob>(fsmCreationParameters.NormalState.StateId, out BlobAssetReference<NormalStateSettingsBlob> normalAssetReference))
            {
                aiFsmState.NormalSettingsBlobAssetReference = normalAssetReference;
                // The pseudo-state id comes from the state's settings data through
                // GetPseudoStateFsmId in DefaultAiManager and identifies this entry in the buffer.
                var pseudoStateId = new AiFsmStateId(fsmCreationParameters.NormalState.PseudoStateId);
                var updateFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var enterFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var exitFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var utilityFunctionPointer = NormalStateRequests.CompileNormalUtilityScoreFunctionPointer();
                var normalAiFsmFunctions = new AiFsmFunctions(pseudoStateId, updateFunctionPointer, enterFunctionPointer, exitFunctionPointer, utilityFunctionPointer);
                aiFsmFunctions.Add(normalAiFsmFunctions);
            }
        }

        /// <summary>
        /// Assistance state: same pattern as the normal state, except that the exit and utility
        /// slots take compiled pointers and the update and enter slots are built from IntPtr.Zero.
        /// </summary>
        private void AddAssistanceStateComponents(ref AiFsmState aiFsmState, ref DynamicBuffer<AiFsmFunctions> aiFsmFunctions, in DefaultAiFsmCreationParameters fsmCreationParameters)
        {
            if (BlobAssetManager.Instance.TryGetBlobAssetReference<AssistanceStateSettingsBlob>(fsmCreationParameters.AssistanceState.StateId, out BlobAssetReference<AssistanceStateSettingsBlob> assistanceAssetReference))
            {
                aiFsmState.AssistanceBlobAssetReference = assistanceAssetReference;
                var pseudoStateId = new AiFsmStateId(fsmCreationParameters.AssistanceState.PseudoStateId);
                var updateFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var enterFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var exitFunctionPointer = AssistanceStateRequests.CompileUpdateAssistanceFunctionPointer();
                var utilityFunctionPointer = AssistanceStateRequests.CompileAssistanceUtilityScoreFunctionPointer();
                var assistanceAiFsmFunctions = new AiFsmFunctions(pseudoStateId, updateFunctionPointer, enterFunctionPointer, exitFunctionPointer, utilityFunctionPointer);
                aiFsmFunctions.Add(assistanceAiFsmFunctions);
            }
        }

        /// <summary>
        /// Overtaking state: stores the settings blob and appends an entry keyed by its
        /// pseudo-state id, with all four pointers built from IntPtr.Zero.
        /// </summary>
        private void AddOvertakingStateComponents(ref AiFsmState aiFsmState, ref DynamicBuffer<AiFsmFunctions> aiFsmFunctions, in DefaultAiFsmCreationParameters fsmCreationParameters)
        {
            if (BlobAssetManager.Instance.TryGetBlobAssetReference<OvertakingStateSettingsBlob>(fsmCreationParameters.OvertakingState.StateId, out BlobAssetReference<OvertakingStateSettingsBlob> overtakingAssetReference))
            {
                aiFsmState.OvertakingBlobAssetReference = overtakingAssetReference;
                var pseudoStateId = new AiFsmStateId(fsmCreationParameters.OvertakingState.PseudoStateId);

                var updateFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var enterFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var exitFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var utilityFunctionPointer = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var aiFsmFunction = new AiFsmFunctions(pseudoStateId, updateFunctionPointer, enterFunctionPointer, exitFunctionPointer, utilityFunctionPointer);                
                aiFsmFunctions.Add(aiFsmFunction);
            }
        }

        /// <summary>
        /// Grid-start state: every slot of the entry takes a compiled pointer from
        /// GridStartStateRequests, passed positionally as update, enter, exit and utility to the
        /// AiFsmFunctions constructor.
        /// </summary>
        private void AddGridStartStateComponents(ref AiFsmState aiFsmState, ref DynamicBuffer<AiFsmFunctions> aiFsmFunctions, in DefaultAiFsmCreationParameters fsmCreationParameters)
        {
            if (BlobAssetManager.Instance.TryGetBlobAssetReference<GridStartStateSettingsBlob>(fsmCreationParameters.GridState.StateId, out BlobAssetReference<GridStartStateSettingsBlob> gridStartAssetReference))
            {
                aiFsmState.GridStartBlobAssetReference = gridStartAssetReference;
                var pseudoStateId = new AiFsmStateId(fsmCreationParameters.GridState.PseudoStateId);
                var updateFunctionPointer = GridStartStateRequests.CompileExecuteGridStartEnterStateFunctionPointer();
                var enterFunctionPointer = GridStartStateRequests.CompileExecuteGridStartExitStateFunctionPointer();
                var exitFunctionPointer = GridStartStateRequests.CompileUpdateGridStartFunctionPointer();
                var utilityFunctionPointer = GridStartStateRequests.CompileGridStartUtilityScoreFunctionPointer();
                var gridStartAiFsmFunctions = new AiFsmFunctions(pseudoStateId, updateFunctionPointer, enterFunctionPointer, exitFunctionPointer, utilityFunctionPointer);
                aiFsmFunctions.Add(gridStartAiFsmFunctions);
            }
        }
    }
}
