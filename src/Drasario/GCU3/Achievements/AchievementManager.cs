/*
 * Builds one achievement agent per serialized parameter set once the boot sequence finishes, then
 * drives per-frame updates for the agents that also implement IUpdatableAchievementAgent.
 * Initialized only creates two empty lists and subscribes to the boot-finished event.
 * OnBootFinished first fills the full agent list and then copies the updatable subset into the
 * second list; that order matters, because filtering first would leave the updatable list empty.
 * Update ticks the cached subset with the frame's delta time, and OnDestroy disposes every agent
 * and empties both lists.
 */
using Drasario.Core.Boot;
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.GCU3.Race;
using Drasario.StoreAchievement;
using Drasario.StoreCommon;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    /// <summary>
    /// Manage the game achievement, build all the achievements agents and update the updatable agents.
    /// </summary>
    [UseVisualElements]
    [HelpURL("https://docs.example/wiki/x/PAAc9w")]
    public sealed class AchievementManager : IGenericManager<AchievementManager>
    {
        /// <summary>
        /// Each parameter object below is set in the Unity Inspector and handed to one agent
        /// constructor in BuildAgents; all default to null and BuildAgents passes them on without
        /// checking.
        /// </summary>
        [Header("Achievements parameters")]
        [SerializeField]
        private PeakVelocityAchievementParameters _peakVelocityAchievementParameters = null;

        [SerializeField]
        private KeepHighSpeedAchievementParameters _keepHighSpeedAchievementParameters = null;

        [SerializeField]
        private HighwayMasterAchievementParameters _highwayMasterAchievementParameters = null;

        [SerializeField]
        private GentleRunAchievementParameters _gentleRunAchievementParameters = null;

        [SerializeField]
        private AssignEngineersAchievementParameters _assignEngineersAchievementParameters = null;

        [SerializeField]
        private CurrencyAchievementParameters _currencyAchievementParameters = null;

        [SerializeField]
        private FullGCXPartsAchievementParameters _fullGCXPartsAchievementParameters = null;

        /// <summary>
        /// Plain AchievementParameter carries only a store achievement ID, and this agent receives
        /// nothing else.
        /// </summary>
        [SerializeField]
        private AchievementParameter _winRaceWithoutCollisionAchievementParameter = null;

        [SerializeField]
        private EnthusiastClubAchievementParameters _enthusiastClubAchievementParameters = null;

        [SerializeField]
        private BuildingPlacedAchievementParameters _gardenerAchievementParameters = null;

        [SerializeField]
        private AchievementParameter _underTruckAchievementParameter = null;

        [SerializeField]
        private UnlimitedModeAchievementParameters _unlimitedModeAchievementParameters = null;

        [SerializeField]
        private HighLapCountRaceAchievementParameters _highLapCountRaceAchievementParameters = null;

        [SerializeField]
        private AchievementParameter _perfectDuelistAchievementParameter = null;

        [SerializeField]
        private NeonAchievementParameters _neonAchievementParameters = null;

        [SerializeField]
        private LuxuryCarAchievementParameters _luxuryCarAchievementParameters = null;

        [SerializeField]
        private LoyalCarAchievementParameters _loyalCarAchievementParameters = null;

        /// <summary>
        /// The eight chapter fields each feed their own CompleteChapterAchievement instance, so the
        /// same agent type is built eight times with different IDs.
        /// </summary>
        [SerializeField]
        private CompleteChapterAchievementParameters _finishChapter1AchievementParameter = null;

        [SerializeField]
        private CompleteChapterAchievementParameters _finishChapter2AchievementParameter = null;

        [SerializeField]
        private CompleteChapterAchievementParameters _finishChapter3AchievementParameter = null;

        [SerializeField]
        private CompleteChapterAchievementParameters _finishChapter4AchievementParameter = null;

        [SerializeField]
        private CompleteChapterAchievementParameters _finishChapter5AchievementParameter = null;

        [SerializeField]
        private CompleteChapterAchievementParameters _finishChapter6AchievementParameter = null;

        [SerializeField]
        private CompleteChapterAchievementParameters _finishChapter7AchievementParameter = null;

        [SerializeField]
        private CompleteChapterAchievementParameters _finishChapter8AchievementParameter = null;

        [SerializeField, Tooltip("This is not used on PS5")]
        private AchievementParameter _creditsWatchedAchievementParameter = null;

        [SerializeField, Tooltip("This is exclusive to PS5")]
        private WinWithVehicleAchievementParameters _winWithYayTruckAchievementParameters = null;


        /// <summary>
        /// Owns every built agent; OnDestroy disposes each of them through this list.
        /// </summary>
        private System.Collections.Generic.List<IAchievementAgent> _achievementAgents = null;
        /// <summary>
        /// Holds the same instances as _achievementAgents, filtered by type; they are disposed
        /// through the owning list, not through this one.
        /// </summary>
        private System.Collections.Generic.List<IUpdatableAchievementAgent> _updatableAchievementAgents = null;


        /// <summary>
        /// Appends agents in a fixed order to the list it is given, without clearing it first, so a
        /// second call would add a duplicate of every agent.
        /// </summary>
        private void BuildAgents(ref System.Collections.Generic.List<IAchievementAgent> agents)
        {
            // A missing achievement store service is only logged; every agent is still built
            // below.
            if (!StoreSingleton.Instance.HasService<IAchievementStoreService>())
            {
                IDrasarioLogger.LogError<GCU3AchievementLoggerTag>(GetType().Name, $"Can't find a {nameof(IAchievementStoreService)}. Achievements won't work.", null);
            }

            // Build agents.
            agents.Add(new PeakVelocityAchievement(_peakVelocityAchievementParameters));
            agents.Add(new KeepHighSpeedAchievement(_keepHighSpeedAchievementParameters));
            agents.Add(new HighwayMasterAchievement(_highwayMasterAchievementParameters));
            agents.Add(new GentleRunAchievement(_gentleRunAchievementParameters));
            agents.Add(new AssignEngineersAchievement(_assignEngineersAchievementParameters));
            agents.Add(new CurrencyAchievement(_currencyAchievementParameters));
            agents.Add(new FullGCXPartsAchievement(_fullGCXPartsAchievementParameters));
            agents.Add(new WinRaceWithoutCollisionAchievement(_winRaceWithoutCollisionAchievementParameter));
            agents.Add(new EnthusiastClubAchievement(_enthusiastClubAchievementParameters));
            agents.Add(new BuildingPlacedAchievement(_gardenerAchievementParameters));
            agents.Add(new UnderTruckAchievement(_underTruckAchievementParameter));
            agents.Add(new UnlimitedModeAchievement(_unlimitedModeAchievementParameters));
            agents.Add(new HighLapCountRaceAchievement(_highLapCountRaceAchievementParameters));
            agents.Add(new PerfectDuelistAchievement(_perfectDuelistAchievementParameter));
            agents.Add(new NeonAchievement(_neonAchievementParameters));
            agents.Add(new LuxuryCarAchievement(_luxuryCarAchievementParameters));
            agents.Add(new LoyalCarAchievement(_loyalCarAchievementParameters));
            agents.Add(new CompleteChapterAchievement(_finishChapter1AchievementParameter));
            agents.Add(new CompleteChapterAchievement(_finishChapter2AchievementParameter));
            agents.Add(new CompleteChapterAchievement(_finishChapter3AchievementParameter));
            agents.Add(new CompleteChapterAchievement(_finishChapter4AchievementParameter));
            agents.Add(new CompleteChapterAchievement(_finishChapter5AchievementParameter));
            agents.Add(new CompleteChapterAchievement(_finishChapter6AchievementParameter));
            agents.Add(new CompleteChapterAchievement(_finishChapter7AchievementParameter));
            agents.Add(new CompleteChapterAchievement(_finishChapter8AchievementParameter));
            agents.Add(new CreditsWatchedAchievement(_creditsWatchedAchievementParameter));
        }


        /// <summary>
        /// Agent construction is deferred to BootFinishedEvent; creating the lists here means
        /// Update and OnDestroy find non-null lists before boot ends, and Update simply iterates an
        /// empty list.
        /// </summary>
        protected override void Initialized()
        {
            base.Initialized();

            _achievementAgents = new System.Collections.Generic.List<IAchievementAgent>();
            _updatableAchievementAgents = new System.Collections.Generic.List<IUpdatableAchievementAgent>();

            IBootSequence.Instance.BootFinishedEvent += OnBootFinished;
        }


        /// <summary>
        /// Runs after boot; CacheUpdatableAgents must follow BuildAgents because it reads the
        /// agents that BuildAgents has just added.
        /// </summary>
        private void OnBootFinished()
        {
            BuildAgents(ref _achievementAgents);
            CacheUpdatableAgents(_achievementAgents, ref _updatableAchievementAgents);
        }


        /// <summary>
        /// Keeps every agent that implements IUpdatableAchievementAgent, in build order; agents
        /// that do not are skipped, and the result is appended to updatableAgents.
        /// </summary>
        private void CacheUpdatableAgents(System.Collections.Generic.List<IAchievementAgent> achievementAgents, ref System.Collections.Generic.List<IUpdatableAchievementAgent> updatableAgents)
        {
            foreach (IAchievementAgent achievementAgent in achievementAgents)
            {
                if (achievementAgent is IUpdatableAchievementAgent currentUpdatableAgent)
                {
                    updatableAgents.Add(currentUpdatableAgent);
                }
            }
        }


        /// <summary>
        /// Reads Time.deltaTime once per frame and caches the count, so every updatable agent
        /// receives the same delta within a frame.
        /// </summary>
        private void Update()
        {
            float deltaTime = Time.deltaTime;

            for (int i = 0, updatableCount = _updatableAchievementAgents.Count; i < updatableCount; i++)
            {
                var updatableAgent = _updatableAchievementAgents[i];

                // Agents stay in the list permanently; HasUpdate is checked every frame, so an
                // agent can stop or resume ticking without the list changing.
                if (updatableAgent.HasUpdate)
                {
                    updatableAgent.OnUpdate(deltaTime);
                }
            }
        }


        /// <summary>
        /// The null checks let teardown run even when the lists were never created; each agent is
        /// disposed and its slot nulled before the list is cleared.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_achievementAgents != null)
            {
                for (int i = 0, count = _achievementAgents.Count; i < count; i++)
                {
                    _achievementAgents[i].Dispose();
                    _achievementAgents[i] = null;
                }

                _achievementAgents.Clear();
            }

            _updatableAchievementAgents?.Clear();
            _updatableAchievementAgents = null;

            // The base teardown runs only after the agents have been disposed.
            base.OnDestroy();
        }
    }
}
