using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;
using Xunit;

namespace Drasario.Tests.AiDOTS
{
    /// <summary>
    /// The AI's state machine as AiFsmSystem runs it over the state functions put in the entity's buffer:
    /// started in the grid start state, it enters it (the lateral target seeded from the car's deviation),
    /// and once the race time passes the grid start's duration, the normal state scores best and is applied.
    /// </summary>
    [Collection("Engine")]
    public class AiFsmTests
    {
        static readonly AiFsmStateId Normal = new AiFsmStateId((byte)AiFsmStates.Normal), GridStart = new AiFsmStateId((byte)AiFsmStates.GridStart);

        [Fact]
        public void GridStartIsEnteredThenLeftForNormalWhenItsTimeIsOver()
        {
            using var world = new World("AiFsm");
            EntityManager em = world.EntityManager;
            Entity management = em.CreateEntity();
            em.AddComponent<AiManagementTag>(management);
            em.AddBuffer<AiBehaviourToStop>(management);
            em.AddBuffer<AiBehaviourToPause>(management);
            em.AddBuffer<AiBehaviourToResume>(management);
            em.AddComponentData(management, new AiElapsedTimeSinceStartup { Value = 0f });
            em.AddBuffer<AiBehaviourToStart>(management).Add(new AiBehaviourToStart { AiBehaviourId = new AiBehaviourId(3), StartStateId = GridStart });
            em.AddComponentData(em.CreateEntity(), new AiFixedStepUpdatePeriod(1, 1, 1, 1, 4));
            em.AddComponentData(em.CreateEntity(), new FixedDeltaTimeComponentData { DeltaTime = 0.02f });

            // the transitions: from grid start to normal only
            var builder = new BlobBuilder(Allocator.Temp);
            ref AiFsmTransitionsBlob transitions = ref builder.ConstructRoot<AiFsmTransitionsBlob>();
            builder.Allocate(ref transitions.transitionFromStates, 1)[0] = GridStart;
            builder.Allocate(ref builder.Allocate(ref transitions.transitions, 1)[0].availableTransitions, 1)[0] = Normal;
            var transitionsBlob = builder.CreateBlobAssetReference<AiFsmTransitionsBlob>(Allocator.Persistent);
            builder = new BlobBuilder(Allocator.Temp);
            builder.ConstructRoot<NormalStateSettingsBlob>() = new NormalStateSettingsBlob { commonStateSettingsData = new CommonStateSettingsData(Normal, 0.5f), utilityScore = 1f };
            var normalBlob = builder.CreateBlobAssetReference<NormalStateSettingsBlob>(Allocator.Persistent);
            builder = new BlobBuilder(Allocator.Temp);
            builder.ConstructRoot<GridStartStateSettingsBlob>() = new GridStartStateSettingsBlob { commonStateSettingsData = new CommonStateSettingsData(GridStart, 2f), maxStateDuration = 5f };
            var gridStartBlob = builder.CreateBlobAssetReference<GridStartStateSettingsBlob>(Allocator.Persistent);

            Entity ai = em.CreateEntity();
            em.AddComponent<ActivateTag>(ai);
            em.AddComponentData(ai, new PathLateralDeviation { value = 1.5f });
            em.AddComponentData(ai, new PathLateralDeviationTarget());
            em.AddComponentData(ai, new MaxPathLateralDeviationChangeSpeedCoef());
            em.AddComponentData(ai, new LateralDeviationComputionStrategyContainer());
            em.AddComponentData(ai, new AiInputsPriority { areAiInputsPrioritary = true });
            em.AddComponentData(ai, new TrackCurvatureRadius());
            em.AddComponentData(ai, AiBound.NULL);
            em.AddComponentData(ai, new AiBehaviourHeatmapEntities());
            em.AddComponentData(ai, new AiBehaviourIdContainer { id = new AiBehaviourId(3) });
            var commands = new EntityCommandBuffer(Allocator.Temp);
            AiFsmRequests.AddFSMComponents(ai, commands, transitionsBlob, GridStart.value);
            AiFsmRequests.AddStateToFSM(ai, commands, Normal.value, NormalStateRequests.CompileNormalUtilityScoreFunctionPointer());
            AiFsmRequests.AddStateToFSM(ai, commands, GridStart.value, GridStartStateRequests.CompileGridStartUtilityScoreFunctionPointer(),
                GridStartStateRequests.CompileExecuteGridStartEnterStateFunctionPointer(), GridStartStateRequests.CompileExecuteGridStartExitStateFunctionPointer(),
                GridStartStateRequests.CompileUpdateGridStartFunctionPointer());
            commands.Playback(em);
            AiFsmState state = em.GetComponentData<AiFsmState>(ai);
            state.NormalSettingsBlobAssetReference = normalBlob;
            state.GridStartBlobAssetReference = gridStartBlob;
            em.SetComponentData(ai, state);

            SystemHandle fsm = world.CreateSystem<AiFsmSystem>();
            fsm.Update(world.Unmanaged);
            Assert.Equal(AiFsmStatus.Running, em.GetComponentData<AiFsmState>(ai).CurrentStatus);
            Assert.Equal(GridStart, em.GetComponentData<AiFsmState>(ai).CurrentStateId);
            Assert.Equal(1.5f, em.GetComponentData<PathLateralDeviationTarget>(ai).value);

            fsm.Update(world.Unmanaged);
            Assert.Equal(GridStart, em.GetComponentData<AiFsmState>(ai).CurrentStateId);
            em.SetComponentData(management, new AiElapsedTimeSinceStartup { Value = 6f });
            fsm.Update(world.Unmanaged);
            fsm.Update(world.Unmanaged);
            Assert.Equal(Normal, em.GetComponentData<AiFsmState>(ai).CurrentStateId);
        }
    }
}
