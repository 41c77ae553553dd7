/*
 * Turns the FSM part of a GCU3 creation object into the AI entity's state machine setup. Build
 * accepts only GCU3AiCreationParameters and looks up the FSM transitions blob by structure id;
 * without that blob nothing is added at all. With it, an AiFsmState value and an AiFsmFunctions
 * buffer are built up locally. The normal, assistance and grid-start helpers each look up their
 * own settings blob, store it in the state and append one row of callbacks to the buffer. Only
 * after every helper has run is the start state set and the finished AiFsmState recorded on the
 * command buffer.
 */
using Drasario.Ai.DOTS;
using Drasario.Core.DOTS;
using Drasario.Racing.Ai.DOTS;
using Unity.Burst;
using Unity.Entities;

namespace Drasario.GCU3.Ai.DOTS
{
    public sealed class GCU3AiFactoryBuilder : IAiFactoryBuilder
    {
        public override void Build(EntityCommandBuffer   entityCommandBuffer,
                                    IAiCreationParameters creationParameters,
                                    in  BuiltAiInfo       builtAiInfo)
        {
            // Any other creation object is ignored silently, which leaves the entity without FSM
            // components.
            if (creationParameters is GCU3AiCreationParameters fsmCreationParameters)
            {
                Build(entityCommandBuffer, in builtAiInfo, fsmCreationParameters);
            }
        }

        private void Build(EntityCommandBuffer   entityCommandBuffer,
                           in BuiltAiInfo        builtAiInfo,
                           GCU3AiCreationParameters fsmCreationParameters)
        {
            if(BlobAssetManager.Instance.TryGetBlobAssetReference<AiFsmTransitionsBlob>(
                fsmCreationParameters.FsmCreationParameters.FsmStructureId, 
                out var fsmTransitionBlobAssetReference))
            {
                var aiFsmState = new AiFsmState()
                {
                    TransitionsBlobAssetReference = fsmTransitionBlobAssetReference
                };

                // AddBuffer records the buffer's creation and returns the buffer for writing, so
                // the rows that the helpers below append become part of what the command buffer
                // later applies.
                var aiFsmFunctions = entityCommandBuffer.AddBuffer<AiFsmFunctions>(builtAiInfo.AiEntity);

                var fsm = fsmCreationParameters.FsmCreationParameters;
                // The call order fixes the row order in the buffer: normal, then assistance, then
                // grid start. A helper whose blob is missing adds no row, so the later rows shift
                // up.
                AddNormalStateComponents(ref aiFsmState, ref aiFsmFunctions, in fsm);
                AddAssistanceStateComponents(ref aiFsmState, ref aiFsmFunctions, in fsm);
                AddGridStartStateComponents(ref aiFsmState, ref aiFsmFunctions, in fsm);

                // The start state comes from the default pseudo id, not from any helper, so it is
                // set whether or not a matching row was added.
                aiFsmState.StartStateId = new AiFsmStateId(fsmCreationParameters.FsmCreationParameters.DefaultPseudoStateId);

                // This is recorded last because AddComponent stores the value as it is at this
                // call; recording it earlier would miss the blob references and start state filled
                // in above.
                entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, aiFsmState);
            }
        }

        private void AddNormalStateComponents(ref AiFsmState                  aiFsmState,
                                              ref DynamicBuffer<AiFsmFunctions> aiFsmFunctions,
                                              in DefaultAiFsmCreationParameters  fsmCreationParameters)
        {
            // StateId selects the settings blob, while PseudoStateId becomes the FSM id; a missing
            // blob leaves both the state's reference and the buffer row unset.
            if(BlobAssetManager.Instance.TryGetBlobAssetReference<NormalStateSettingsBlob>(
                fsmCreationParameters.NormalState.StateId, 
                out var normalStateSettingsBlobAssetReference))
            {
                aiFsmState.NormalSettingsBlobAssetReference = normalStateSettingsBlobAssetReference;

                var normalStateId = new AiFsmStateId(fsmCreationParameters.NormalState.PseudoStateId);
                // Slots built from IntPtr.Zero hold no function, so the normal state supplies only
                // a utility score.
                var onEnterFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var onExitFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var onUpdateFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var utilityScoreFunction = NormalStateRequests.CompileNormalUtilityScoreFunctionPointer();

                var normalAiFsmFunctions = new AiFsmFunctions(normalStateId, onEnterFunction, onExitFunction, onUpdateFunction, utilityScoreFunction);
                
                aiFsmFunctions.Add(normalAiFsmFunctions);
            }
        }

        private void AddAssistanceStateComponents(ref AiFsmState                  aiFsmState,
                                                  ref DynamicBuffer<AiFsmFunctions> aiFsmFunctions,
                                                  in DefaultAiFsmCreationParameters  fsmCreationParameters)
        {
            if(BlobAssetManager.Instance.TryGetBlobAssetReference<AssistanceStateSettingsBlob>(
                fsmCreationParameters.AssistanceState.StateId, 
                out var assistanceStateSettingsBlobAssetReference))
            {
                aiFsmState.AssistanceBlobAssetReference = assistanceStateSettingsBlobAssetReference;

                var assistanceStateId = new AiFsmStateId(fsmCreationParameters.AssistanceState.PseudoStateId);
                // The assistance state supplies update and utility-score functions but no enter or
                // exit function.
                var onEnterFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var onExitFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var onUpdateFunction = AssistanceStateRequests.CompileUpdateAssistanceFunctionPointer();
                var utilityScoreFunction = AssistanceStateRequests.CompileAssistanceUtilityScoreFunctionPointer();

                var assistanceAiFsmFunctions = new AiFsmFunctions(assistanceStateId, onEnterFunction, onExitFunction, onUpdateFunction, utilityScoreFunction);
                
                aiFsmFunctions.Add(assistanceAiFsmFunctions);
            }
        }

        private void AddOvertakingStateComponents(ref AiFsmState                  aiFsmState,
                                                  ref DynamicBuffer<AiFsmFunctions> aiFsmFunctions,
                                                  in DefaultAiFsmCreationParameters  fsmCreationParameters)
        {
            if(BlobAssetManager.Instance.TryGetBlobAssetReference<OvertakingStateSettingsBlob>(
                fsmCreationParameters.OvertakingState.StateId, 
                out var overtakingStateSettingsBlobAssetReference))
            {
                aiFsmState.OvertakingBlobAssetReference = overtakingStateSettingsBlobAssetReference;
                
                var overtakingStateId = new AiFsmStateId(fsmCreationParameters.OvertakingState.PseudoStateId);
                var onEnterFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var onExitFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var onUpdateFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);
                var utilityScoreFunction = new FunctionPointer<FsmStateDelegate>(System.IntPtr.Zero);

                var overtakingAiFsmFunctions = new AiFsmFunctions(overtakingStateId, onEnterFunction, onExitFunction, onUpdateFunction, utilityScoreFunction);
                
                aiFsmFunctions.Add(overtakingAiFsmFunctions);
            }
        }

        private void AddGridStartStateComponents(ref AiFsmState                  aiFsmState,
                                                 ref DynamicBuffer<AiFsmFunctions> aiFsmFunctions,
                                                 in DefaultAiFsmCreationParameters  fsmCreationParameters)
        {
            if(BlobAssetManager.Instance.TryGetBlobAssetReference<GridStartStateSettingsBlob>(
                fsmCreationParameters.GridState.StateId, 
                out var gridStartStateSettingsBlobAssetReference))
            {
                aiFsmState.GridStartBlobAssetReference = gridStartStateSettingsBlobAssetReference;
                
                var gridStartStateId = new AiFsmStateId(fsmCreationParameters.GridState.PseudoStateId);
                // Grid start fills all four slots: enter, exit, update and utility score.
                var onEnterFunction = GridStartStateRequests.CompileExecuteGridStartEnterStateFunctionPointer();
                var onExitFunction = GridStartStateRequests.CompileExecuteGridStartExitStateFunctionPointer();
                var onUpdateFunction = GridStartStateRequests.CompileUpdateGridStartFunctionPointer();
                var utilityScoreFunction = GridStartStateRequests.CompileGridStartUtilityScoreFunctionPointer();

                var gridStartAiFsmFunctions = new AiFsmFunctions(gridStartStateId, onEnterFunction, onExitFunction, onUpdateFunction, utilityScoreFunction);
                
                aiFsmFunctions.Add(gridStartAiFsmFunctions);
            }
        }
    }
}
