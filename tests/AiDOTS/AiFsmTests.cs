/*
 * Runs AiFsmSystem in a fresh World over the one AI entity that Fsm builds, then checks which
 * state the machine holds after a few updates and what the state functions wrote into the entity's
 * components. Fsm creates the management entity, the fixed-step singletons and the transitions
 * blob. It queues the FSM components and the three states through an EntityCommandBuffer and plays
 * it back, and only then puts the per-state settings blobs into AiFsmState. The last test skips
 * the world and calls the assistance update function directly on an AiFsmState held on the stack.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;
using Xunit;

namespace Drasario.Tests.AiDOTS
{
    /// <summary>
    /// The AI's state machine as AiFsmSystem runs it over the state functions put in the entity's buffer: an
    /// opponent started in the grid start state enters it (the lateral target seeded from the car's deviation), and
    /// once the race time passes the grid start's duration, the normal state scores best and is applied; a player's
    /// car (its inputs not the AI's) goes to the assistance state, which sets its assistance multipliers and strategy.
    /// </summary>
    [Collection("Engine")]
    public class AiFsmTests
    {
        /// <summary>
        /// The state ids are made once here, so the transitions blob, the settings blobs and the
        /// assertions all use the same values.
        /// </summary>
        static readonly AiFsmStateId Normal = new AiFsmStateId((byte)AiFsmStates.Normal), GridStart = new AiFsmStateId((byte)AiFsmStates.GridStart),
            Assistance = new AiFsmStateId((byte)AiFsmStates.Assistance);

        /// <summary>
        /// Copies value into the root of a new blob and returns a Persistent reference, so the blob
        /// outlives the Temp builder and stays valid in AiFsmState across updates.
        /// </summary>
        internal static BlobAssetReference<T> Blob<T>(T value) where T : unmanaged
        {
            var builder = new BlobBuilder(Allocator.Temp);
            builder.ConstructRoot<T>() = value;
            return builder.CreateBlobAssetReference<T>(Allocator.Persistent);
        }

        /// <summary>The AI's management entity (started at the grid), the time singletons, and an AI in the grid start
        /// with the normal and assistance states, from which it may go to either.</summary>
        static Entity Fsm(EntityManager em, bool aiInputsPrioritary, out Entity management)
        {
            // The management entity carries the four behaviour request buffers and the elapsed
            // time that the first test later advances to end the grid start. Only the start buffer
            // gets an entry.
            management = em.CreateEntity();
            em.AddComponent<AiManagementTag>(management);
            em.AddBuffer<AiBehaviourToStop>(management);
            em.AddBuffer<AiBehaviourToPause>(management);
            em.AddBuffer<AiBehaviourToResume>(management);
            em.AddComponentData(management, new AiElapsedTimeSinceStartup { Value = 0f });
            // The start request names AiBehaviourId 3, the same id the AI gets in its
            // AiBehaviourIdContainer, with GridStart as the state to begin in.
            em.AddBuffer<AiBehaviourToStart>(management).Add(new AiBehaviourToStart { AiBehaviourId = new AiBehaviourId(3), StartStateId = GridStart });
            // The fixed-step singletons, each on an entity of its own.
            em.AddComponentData(em.CreateEntity(), new AiFixedStepUpdatePeriod(1, 1, 1, 1, 4));
            em.AddComponentData(em.CreateEntity(), new FixedDeltaTimeComponentData { DeltaTime = 0.02f });

            // A single transition row: from GridStart the machine may go to Normal or to
            // Assistance.
            var builder = new BlobBuilder(Allocator.Temp);
            ref AiFsmTransitionsBlob transitions = ref builder.ConstructRoot<AiFsmTransitionsBlob>();
            builder.Allocate(ref transitions.transitionFromStates, 1)[0] = GridStart;
            // The inner Allocate makes the one-entry transitions array, and the outer one gives
            // that entry's availableTransitions room for the two targets.
            var targets = builder.Allocate(ref builder.Allocate(ref transitions.transitions, 1)[0].availableTransitions, 2);
            targets[0] = Normal;
            targets[1] = Assistance;
            var transitionsBlob = builder.CreateBlobAssetReference<AiFsmTransitionsBlob>(Allocator.Persistent);

            Entity ai = em.CreateEntity();
            em.AddComponent<ActivateTag>(ai);
            // The deviation of 1.5 is the value the grid start's enter function is expected to
            // copy into PathLateralDeviationTarget.
            em.AddComponentData(ai, new PathLateralDeviation { value = 1.5f });
            em.AddComponentData(ai, new PathLateralDeviationTarget());
            em.AddComponentData(ai, new MaxPathLateralDeviationChangeSpeedCoef());
            em.AddComponentData(ai, new LateralDeviationComputionStrategyContainer { value = LateralDeviationComputationStrategy.PointToCurvilienar });
            em.AddComponentData(ai, new AiInputsPriority { areAiInputsPrioritary = aiInputsPrioritary });
            em.AddComponentData(ai, new TrackCurvatureRadius());
            em.AddComponentData(ai, AiBound.NULL);
            em.AddComponentData(ai, new AiBehaviourHeatmapEntities());
            em.AddComponentData(ai, new AiBehaviourIdContainer { id = new AiBehaviourId(3) });
            // The FSM components and states are added through a command buffer, so they exist on
            // the entity only after the Playback below; reading AiFsmState before it would find no
            // component.
            var commands = new EntityCommandBuffer(Allocator.Temp);
            AiFsmRequests.AddFSMComponents(ai, commands, transitionsBlob, GridStart.value);
            // Each state registers its utility score function. GridStart also gets enter, exit and
            // update functions, and Assistance gets an update function passed by name.
            AiFsmRequests.AddStateToFSM(ai, commands, Normal.value, NormalStateRequests.CompileNormalUtilityScoreFunctionPointer());
            AiFsmRequests.AddStateToFSM(ai, commands, Assistance.value, AssistanceStateRequests.CompileAssistanceUtilityScoreFunctionPointer(),
                updateFunction: AssistanceStateRequests.CompileUpdateAssistanceFunctionPointer());
            AiFsmRequests.AddStateToFSM(ai, commands, GridStart.value, GridStartStateRequests.CompileGridStartUtilityScoreFunctionPointer(),
                GridStartStateRequests.CompileExecuteGridStartEnterStateFunctionPointer(), GridStartStateRequests.CompileExecuteGridStartExitStateFunctionPointer(),
                GridStartStateRequests.CompileUpdateGridStartFunctionPointer());
            commands.Playback(em);
            // AiFsmState is a struct, so the settings blobs are set on a copy that
            // SetComponentData then writes back.
            AiFsmState state = em.GetComponentData<AiFsmState>(ai);
            // Normal's utility score of 1 is what lets it be picked once the grid start is over.
            state.NormalSettingsBlobAssetReference = Blob(new NormalStateSettingsBlob { commonStateSettingsData = new CommonStateSettingsData(Normal, 0.5f), utilityScore = 1f });
            // The maxStateDuration of 5 s is the limit that the first test's elapsed time of 6 s
            // goes past.
            state.GridStartBlobAssetReference = Blob(new GridStartStateSettingsBlob { commonStateSettingsData = new CommonStateSettingsData(GridStart, 2f), maxStateDuration = 5f });
            state.AssistanceBlobAssetReference = Blob(new AssistanceStateSettingsBlob { commonStateSettingsData = new CommonStateSettingsData(Assistance, 3f),
                ThrottleAssistanceRatioMultiplier = 0.5f, BrakingAssistanceRatioMultiplier = 0.25f, SteeringAssistanceRatioMultiplier = 0.75f });
            em.SetComponentData(ai, state);
            return ai;
        }

        [Fact]
        public void GridStartIsEnteredThenLeftForNormalWhenItsTimeIsOver()
        {
            using var world = new World("AiFsm");
            EntityManager em = world.EntityManager;
            Entity ai = Fsm(em, true, out Entity management);

            SystemHandle fsm = world.CreateSystem<AiFsmSystem>();
            // The first update starts the machine in GridStart and runs its enter function, which
            // seeds the target from the 1.5 deviation.
            fsm.Update(world.Unmanaged);
            Assert.Equal(AiFsmStatus.Running, em.GetComponentData<AiFsmState>(ai).CurrentStatus);
            Assert.Equal(GridStart, em.GetComponentData<AiFsmState>(ai).CurrentStateId);
            Assert.Equal(1.5f, em.GetComponentData<PathLateralDeviationTarget>(ai).value);

            // With the elapsed time still at 0, a second update keeps GridStart.
            fsm.Update(world.Unmanaged);
            Assert.Equal(GridStart, em.GetComponentData<AiFsmState>(ai).CurrentStateId);
            // 6 s is past the 5 s maxStateDuration. The state is checked only after two more
            // updates, and by then Normal must have been applied.
            em.SetComponentData(management, new AiElapsedTimeSinceStartup { Value = 6f });
            fsm.Update(world.Unmanaged);
            fsm.Update(world.Unmanaged);
            Assert.Equal(Normal, em.GetComponentData<AiFsmState>(ai).CurrentStateId);
        }

        [Fact]
        public void PlayersCarGoesToAssistanceWhichSetsItsMultipliersAndStrategy()
        {
            using var world = new World("AiFsmAssistance");
            EntityManager em = world.EntityManager;
            Entity ai = Fsm(em, false, out _);
            // The assisted inputs and a zeroed multipliers component are added before the system
            // runs, so the checked multipliers can only come from the assistance blob's 0.5, 0.25
            // and 0.75.
            em.AddComponentData(ai, new AiAssistedPlayerInputs { throttle = 1f });
            em.AddComponentData(ai, new AiAssistanceRatiosMultipliers());

            SystemHandle fsm = world.CreateSystem<AiFsmSystem>();
            // Three updates are run before the state is checked.
            for (int i = 0; i < 3; i++) fsm.Update(world.Unmanaged);
            Assert.Equal(Assistance, em.GetComponentData<AiFsmState>(ai).CurrentStateId);
            var multipliers = em.GetComponentData<AiAssistanceRatiosMultipliers>(ai);
            Assert.Equal((0.5f, 0.25f, 0.75f), (multipliers.throttleAssistanceRatioMultiplier, multipliers.brakingAssistanceRatioMultiplier, multipliers.steeringAssistanceRatioMultiplier));
            // Fsm set PointToCurvilienar, so reading FollowPathCenter shows that the assistance
            // update ran.
            Assert.Equal(LateralDeviationComputationStrategy.FollowPathCenter, em.GetComponentData<LateralDeviationComputionStrategyContainer>(ai).value);
        }

        [Fact]
        public unsafe void AssistanceScalesSteeringAlongItsCurvatureRadiusRange()
        {
            // A radius of 125 lies halfway along the range from 50 to 200, so the range multiplier
            // is halfway from 1 to 0.5, which is 0.75. Multiplied by the 0.8 steering multiplier
            // this gives the expected 0.6.
            var state = new AiFsmState
            {
                AssistanceBlobAssetReference = Blob(new AssistanceStateSettingsBlob { SteeringAssistanceRatioMultiplier = 0.8f,
                    CurvatureRadiusSteeringMultiplierRange = new AssistanceMultiplierRange { ValueForMinMultiplier = 50f, ValueForMaxMultiplier = 200f, MinMultiplier = 1f, MaxMultiplier = 0.5f } }),
                TrackCurvatureRadius = new TrackCurvatureRadius { targetCurvatureRadius = 125f }
            };
            // The update function takes the state by address, so it is called here with no world
            // or system, on a pointer to the local.
            AssistanceStateRequests.UpdateAssistanceState(&state);
            Assert.Equal(0.6f, state.AssistanceRatioMultipliers.steeringAssistanceRatioMultiplier, 4);
        }
    }
}
