/*
 * Sets how often five AI system groups update, relative to the fixed-step simulation group of the
 * main ECS world, and publishes the same settings as a singleton entity. On initialization, each
 * AI group in the main world gets its own SubFixedRateManager, built from the fixed-step group and
 * given that group's inspector-set period. The five periods are then copied into an
 * AiFixedStepUpdatePeriod component on a singleton entity, which is destroyed again when the
 * manager is disabled. The manager also stores a Type for a skill blob provider that other code
 * supplies.
 */
using Drasario.DOTS;
using System;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Manager component that owns the AI group rate setup and the period singleton for as long as
    /// it is enabled.
    /// </summary>
    public class AiConfigManager : Drasario.Common.IGenericManager<AiConfigManager>
    {
        /// <summary>
        /// These five periods are read only once, in Initialized. Later changes in the inspector
        /// reach neither the rate managers nor the singleton, which matches the restart note in
        /// each tooltip.
        /// </summary>
        [SerializeField][Tooltip("The FixedStepSimulationGroup period of the AiSynchronizationSystemGroup's update " +
        "(i.e. the number of times the" +
        "FixedStepSimulationGroup's update needs to be called before the AiSynchronizationSystemGroup is updated)." +
        "You need to restart the game if you want to change it, for the change to be taken into account.")]
        int _aiSynchronizationGroupUpdatePeriod = 1;
        [SerializeField][Tooltip("The FixedStepSimulationGroup period of the AiInitializationSystemGroup's update " +
            "(i.e. the number of times the" +
            "FixedStepSimulationGroup's update needs to be called before the AiInitializationSystemGroup is updated)." +
            "You need to restart the game if you want to change it, for the change to be taken into account.")]
        int _aiInitializationGroupUpdatePeriod = 1;
        [SerializeField]
        [Tooltip("The FixedStepSimulationGroup period of the AiStrategicLayerSystemGroup's update " +
        "(i.e. the number of times the" +
        "FixedStepSimulationGroup's update needs to be called before the AiStrategicLayerSystemGroup is updated)." +
        "You need to restart the game if you want to change it, for the change to be taken into account.")]
        int _aiStrategicGroupUpdatePeriod = 1;
        [SerializeField]
        [Tooltip("The FixedStepSimulationGroup period of the AiTacticalLayerSystemGroup's update " +
        "(i.e. the number of times the" +
        "FixedStepSimulationGroup's update needs to be called before the AiTacticalLayerSystemGroup is updated)." +
        "You need to restart the game if you want to change it, for the change to be taken into account.")]
        int _aiTacticalGroupUpdatePeriod = 1;
        [SerializeField]
        [Tooltip("The FixedStepSimulationGroup period of the AiControlLayerSystemGroup's update " +
        "(i.e. the number of times the" +
        "FixedStepSimulationGroup's update needs to be called before the AiControlLayerSystemGroup is updated)." +
        "You need to restart the game if you want to change it, for the change to be taken into account.")]
        int _aiControlGroupUpdatePeriod = 1;
        

        /// <summary>
        /// Stays null until SetProjectSpecificSkillBlobProvider is called. The manager itself never
        /// reads it; callers do, through the property below.
        /// </summary>
        private Type _projectSpecificSkillBlobProvider;

        public Type ProjectSpecificSkillBlobProvider => this._projectSpecificSkillBlobProvider;

        /// <summary>
        /// Handle to the entity created in Initialized, kept so OnDisable can destroy that exact
        /// entity.
        /// </summary>
        Entity _aiFixedStepUpdatePeriodSingleton;

        /// <summary>
        /// Runs base initialization first, then needs CommonDOTSManager's main world and all six
        /// system groups to exist already. GetExistingSystemManaged returns null for a group that
        /// is missing, and the RateManager assignment on it would then throw.
        /// </summary>
        protected override void Initialized()
        {
            base.Initialized();

            World mainWorld = CommonDOTSManager.Instance.GetMainWorld();
            // Every SubFixedRateManager below is built from this one fixed-step group, so all five
            // AI periods count against the same fixed-step updates.
            FixedStepSimulationSystemGroup fixedStepSimulationSystemGroup = mainWorld.GetExistingSystemManaged<FixedStepSimulationSystemGroup>();
            SubFixedRateManager fixedRateManager;


            AiSynchronizationSystemGroup aiSynchronizationSystemGroup = mainWorld.GetExistingSystemManaged<AiSynchronizationSystemGroup>();
            // The local variable is reused, but each group receives a new manager object, so no
            // two groups share rate state.
            fixedRateManager = new SubFixedRateManager(fixedStepSimulationSystemGroup) { UpdateStepPeriod = this._aiSynchronizationGroupUpdatePeriod };
            aiSynchronizationSystemGroup.RateManager = fixedRateManager;

            AiInitializationSystemGroup aiInitializationGroup = mainWorld.GetExistingSystemManaged<AiInitializationSystemGroup>();
            fixedRateManager = new SubFixedRateManager(fixedStepSimulationSystemGroup) { UpdateStepPeriod = this._aiInitializationGroupUpdatePeriod };
            aiInitializationGroup.RateManager = fixedRateManager;

            AiStrategicLayerSystemGroup aiStrategicGroup = mainWorld.GetExistingSystemManaged<AiStrategicLayerSystemGroup>();
            fixedRateManager = new SubFixedRateManager(fixedStepSimulationSystemGroup) { UpdateStepPeriod = this._aiStrategicGroupUpdatePeriod };
            aiStrategicGroup.RateManager = fixedRateManager;

            AiTacticalLayerSystemGroup aiTacticalGroup = mainWorld.GetExistingSystemManaged<AiTacticalLayerSystemGroup>();
            fixedRateManager = new SubFixedRateManager(fixedStepSimulationSystemGroup) { UpdateStepPeriod = this._aiTacticalGroupUpdatePeriod };
            aiTacticalGroup.RateManager = fixedRateManager;

            AiControlLayerSystemGroup aiControlGroup = mainWorld.GetExistingSystemManaged<AiControlLayerSystemGroup>();
            fixedRateManager = new SubFixedRateManager(fixedStepSimulationSystemGroup) { UpdateStepPeriod = this._aiControlGroupUpdatePeriod };
            aiControlGroup.RateManager = fixedRateManager;

            var entityManager = mainWorld.EntityManager;

            // The argument order must match the constructor: synchronization, initialization,
            // strategic, tactical, control. Swapping two arguments would give ECS code the wrong
            // period with no error, since all five are plain ints.
            var fixedStepUpdatePeriodData =
                new AiFixedStepUpdatePeriod(
                    _aiSynchronizationGroupUpdatePeriod,
                    _aiInitializationGroupUpdatePeriod,
                    _aiStrategicGroupUpdatePeriod,
                    _aiTacticalGroupUpdatePeriod,
                    _aiControlGroupUpdatePeriod);

            // CreateSingleton adds an entity that carries this component, so ECS systems can read
            // the periods as singleton data.
            _aiFixedStepUpdatePeriodSingleton = entityManager.CreateSingleton(fixedStepUpdatePeriodData);
        }

        /// <summary>
        /// Tears down only the singleton; the rate managers assigned to the groups are left in
        /// place.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();

            // The world is touched only while CommonDOTSManager still has an instance and a main
            // world. Otherwise the method returns without destroying anything.
            if (CommonDOTSManager.HasInstance)
            {
                World mainWorld = CommonDOTSManager.Instance.GetMainWorld();
                if (mainWorld == null) return;

                EntityManager entityManager = mainWorld.EntityManager;
                // Destroys the entity whose handle Initialized stored.
                entityManager.DestroyEntity(_aiFixedStepUpdatePeriodSingleton);
            }
        }

        /// <summary>
        /// Replaces any earlier value, and null is accepted as given.
        /// </summary>
        public void SetProjectSpecificSkillBlobProvider(Type skillBlobProvider)
        {
            this._projectSpecificSkillBlobProvider = skillBlobProvider;
        }
    }

    /// <summary>
    /// Component data holding the five AI group periods. The fields are readonly, so a change means
    /// building and setting a new value.
    /// </summary>
    public readonly struct AiFixedStepUpdatePeriod : IComponentData
    {
        public readonly int SynchronizationPeriod;
        public readonly int InitializationPeriod;
        public readonly int StrategicPeriod;
        public readonly int TacticalPeriod;
        public readonly int ControlPeriod;
        /// <summary>
        /// Copies each argument into the field of the same position, with no validation: zero or
        /// negative periods are stored as given.
        /// </summary>
        public AiFixedStepUpdatePeriod(
            int synchronizationPeriod, 
            int initializationPeriod, 
            int strategicPeriod, 
            int tacticalPeriod, 
            int controlPeriod)
        {
            SynchronizationPeriod = synchronizationPeriod;
            InitializationPeriod = initializationPeriod;
            StrategicPeriod = strategicPeriod;
            TacticalPeriod = tacticalPeriod;
            ControlPeriod = controlPeriod;
        }
    }
}
