using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Drasario.Common;

namespace Drasario.DOTS
{
    public class CommonDOTSManager : IGenericManager<CommonDOTSManager>
    {
        #region Fields
        [Header("Time")]
        [SerializeField] int _nbFixedDeltaTimeFrameBySecond = 60;
        [SerializeField] float _defaultMaximumAllowedDeltaTime = 0.06f;
        [Tooltip("Catch up late frames by accelerating the game on purpose?\nCan be set to false on single player game, has to be set to true on multiplayer game")]
        [SerializeField] bool _catchUpTimeActivated = true;
        public float FixedDeltaTime => _fixedDeltaTime;
        /// <summary>
        /// Catch-up window grows with time scale but never drops below the allowed delta time; e.g.
        /// 0.06 s at scale 2 gives 0.12 s, at scale 0.5 stays 0.06 s.
        /// </summary>
        public float MaximumCatchupDeltaTime => math.max(_maximumAllowedDeltaTime, GetTimeScale() * _maximumAllowedDeltaTime);
        [System.Obsolete("MaxNbFramesByDeltaTime is deprecated. Use GetMaxNbFramesByDeltaTime instead.")]
        public int MaxNbFramesByDeltaTime => (int)GetMaxNbFramesByDeltaTime();

        /// <summary>
        /// Runtime value that callers may override; Awake resets it to the serialized default
        /// before initialization reads it.
        /// </summary>
        private float _maximumAllowedDeltaTime = 0.06f;

        [Header("DOTS")]
        [SerializeField] bool _enablePresentationSystemGroup;
        private FixedStepSimulationSystemGroup _fixedStepSimulationSystemGroup;
        private CommonUpdateWorldTimeSystem _commonUpdateWorldTimeSystem;
        private float _fixedDeltaTime;
        private Entity _entityTimeScaleSingleton;
        private Entity _entityMaxFixedFrameByDeltaTime;
        private RefRW<FixedDeltaTimeComponentData> _fixedDeltaTimeComponentDataRW;
        private bool _initializedManager;
        public bool InitializedManager => _initializedManager;
        public bool CatchUpTimeActivated => _catchUpTimeActivated;
        #endregion // Fields

        #region Methods

        #region Manager
        /// <summary>
        /// Listener to manager Awake
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            // Must run before InitializeManager, which derives the max catch-up frame count from
            // this value.
            _maximumAllowedDeltaTime = _defaultMaximumAllowedDeltaTime;
            InitializeManager();
        }

        /// <summary>
        /// Listener to manager OnDestroy
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The default world can already be gone during shutdown, so entity cleanup is skipped
            // then.
            World theWorld = GetMainWorld();
            if (theWorld != null)
            {
                // Destroy FixedDeltaTimeComponentData Singleton
                EntityQuery fixedDeltaTimeSingletonQuery = new EntityQueryBuilder(Allocator.Temp)
                    .WithAllRW<FixedDeltaTimeComponentData>()
                    .Build(theWorld.EntityManager);
                DOTSSingletonHelper.DestroySingletonEntity<FixedDeltaTimeComponentData>(fixedDeltaTimeSingletonQuery);

                // Destroy TimeScaleComponentData Entity and MaxFixedFrameByDeltaTimeComponentData Entity
                theWorld.EntityManager.DestroyEntity(_entityTimeScaleSingleton);
                theWorld.EntityManager.DestroyEntity(_entityMaxFixedFrameByDeltaTime);

                // The query is built with a temporary allocator and must be disposed after the
                // singleton is destroyed.
                fixedDeltaTimeSingletonQuery.Dispose();
            }

            // Cleared last so InitializedManager stays true while the entities are still being
            // torn down.
            _initializedManager = false;
        }
        #endregion // Manager

        #region Routines

        #region Time
        #region DeltaTime

        /// <summary>
        /// Try to set fixed delta time in <see cref="FixedDeltaTimeComponentData"/>
        /// </summary>
        /// <param name="newFixedDeltaTime">New fixed delta time</param>
        /// <returns>True if <see cref="FixedDeltaTimeComponentData"/> singleton exists</returns>
        private bool TrySetFixedDeltaTimeComponent(float newFixedDeltaTime)
        {
            // The cached RW reference turns invalid if the singleton entity is destroyed or moved
            // between chunks; it is written immediately, with no job dependency.
            if (_fixedDeltaTimeComponentDataRW.IsValid)
            {
                // Set new fixed delta time in singleton (/!\ do not use dependency on <see cref="_fixedDeltaTimeComponentDataRW"/>, use it asap now)
                _fixedDeltaTimeComponentDataRW.ValueRW.DeltaTime = newFixedDeltaTime;

                return true;
            }
            else
            {
                World theWorld = GetMainWorld();
                // Logs and returns false instead of throwing; callers ignore the result.
                IDrasarioLogger.LogError<DOTSRuntimeTags>($"No {nameof(FixedDeltaTimeComponentData)} found in the world : " + theWorld.Name);
            }

            return false;
        }

        /// <summary>
        /// Set maximum allowed delta time to a new value<br/>
        /// This is called from any place where code is reacting to an unexpectedly long delay separating two frames
        /// </summary>
        /// <param name="deltaTime">New maximum allowed delta time</param>
        public void SetMaximumAllowedDeltaTime(float deltaTime)
        {
            _maximumAllowedDeltaTime = deltaTime;
            // The frame cap and the system's catch-up delta both depend on this value, so they are
            // recomputed at once.
            UpdateMaxNbFramesByDeltaTime();
        }

        /// <summary>
        /// Restore default maximum allowed delta time
        /// </summary>
        public void RestoreDefaultMaximumAllowedDeltaTime()
        {
            _maximumAllowedDeltaTime = _defaultMaximumAllowedDeltaTime;
            UpdateMaxNbFramesByDeltaTime();
        }
        #endregion // DeltaTime

        /// <summary>
        /// Initialize manager <br />
        /// Warning! The manager must have been created, otherwise CommonDOTSManager.Instance is null and no DOTS system will be created
        /// </summary>
        public void InitializeManager()
        {
            World theWorld = GetMainWorld();

            // The presentation group follows the serialized toggle; a world without that group is
            // left unchanged.
            PresentationSystemGroup thePresentationSystemGroup = theWorld.GetExistingSystemManaged<PresentationSystemGroup>();
            if (thePresentationSystemGroup != null)
            {
                thePresentationSystemGroup.Enabled = _enablePresentationSystemGroup;
            }
            
            // Create EntityTimeScaleSingleton
            TimeScaleComponentData timeScaleComponentData = new TimeScaleComponentData { TimeScale = 1f };
            // Time scale starts at 1, so MaximumCatchupDeltaTime equals the allowed delta time
            // until SetTimeScale is called.
            _entityTimeScaleSingleton = theWorld.EntityManager.CreateSingleton(timeScaleComponentData);

            // Create EntityMaxFixedFrameByDeltaTimeSingleton
            MaxFixedFrameByDeltaTimeComponentData maxFixedFrameByDeltaTimeComponentData = new MaxFixedFrameByDeltaTimeComponentData { Value = (byte)2 };
            // Provisional cap of 2 frames, overwritten by UpdateMaxNbFramesByDeltaTime at the end
            // of initialization.
            _entityMaxFixedFrameByDeltaTime = theWorld.EntityManager.CreateSingleton(maxFixedFrameByDeltaTimeComponentData);

            // Get <see cref="FixedStepSimulationSystemGroup"/> singleton and Update system
            _fixedStepSimulationSystemGroup = theWorld.GetOrCreateSystemManaged<FixedStepSimulationSystemGroup>();
            // The time system must exist before SetCatchUpTimeActivated, which calls straight into
            // it.
            _commonUpdateWorldTimeSystem = theWorld.GetOrCreateSystemManaged<CommonUpdateWorldTimeSystem>();

            SetCatchUpTimeActivated(_catchUpTimeActivated);

            // Create FixedDeltaTimeComponentData Singleton
            EntityQuery fixedDeltaTimeSingletonQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAllRW<FixedDeltaTimeComponentData>()
                .Build(theWorld.EntityManager);
            // The singleton must exist before the RW reference is fetched on the next line.
            DOTSSingletonHelper.GetOrCreateSingleton<FixedDeltaTimeComponentData>(fixedDeltaTimeSingletonQuery);

            DOTSSingletonHelper.TryGetSingletonRW<FixedDeltaTimeComponentData>(fixedDeltaTimeSingletonQuery, out _fixedDeltaTimeComponentDataRW);

            // Then set the fixed delta time value and update the catchup manager
            TrySetFixedDeltaTimeComponent(_fixedDeltaTime);
            // On first run _fixedDeltaTime is 0, so this assigns 1/_nbFixedDeltaTimeFrameBySecond,
            // pushes it to the group timestep and the singleton, and refreshes the frame cap.
            UpdateFixedDeltaTime();

            // Copies Unity's global maximum delta time into the world.
            theWorld.MaximumDeltaTime = Time.maximumDeltaTime;

            UpdateMaxNbFramesByDeltaTime();

            fixedDeltaTimeSingletonQuery.Dispose();

            // Set only after every singleton and system reference above is in place.
            _initializedManager = true;
        }

        /// <summary>
        /// Set time scale
        /// </summary>
        /// <param name="timeScale">Time scale</param>
        public void SetTimeScale(float timeScale)
        {
            EntityManager theEntityManager = GetMainWorld().EntityManager;
            theEntityManager.SetComponentData(_entityTimeScaleSingleton, new TimeScaleComponentData { TimeScale = timeScale });

            // The world's maximum delta time is refreshed from Unity's global setting whenever the
            // scale changes.
            GetMainWorld().MaximumDeltaTime = Time.maximumDeltaTime;

            // Only takes effect if the frame rate setting changed; the catch-up cap tied to the
            // new scale is recomputed right after.
            UpdateFixedDeltaTime();
            UpdateMaxNbFramesByDeltaTime();
        }

        /// <summary>
        /// Get time scale
        /// </summary>
        public float GetTimeScale()
        {
            return GetMainWorld().EntityManager
                                 .GetComponentData<TimeScaleComponentData>(_entityTimeScaleSingleton)
                                 .TimeScale;
        }

        /// <summary>
        /// Set max nb frames by delta time
        /// </summary>
        private void SetMaxNbFramesByDeltaTime(byte maxFixedFrameByDeltaTime)
        {
            MaxFixedFrameByDeltaTimeComponentData maxFixedFrameByDeltaTimeComponentData = new MaxFixedFrameByDeltaTimeComponentData
            {
                Value = maxFixedFrameByDeltaTime
            };
            GetMainWorld().EntityManager.SetComponentData(_entityMaxFixedFrameByDeltaTime, maxFixedFrameByDeltaTimeComponentData);
        }

        /// <summary>
        /// Get max nb frames by delta time
        /// </summary>
        public byte GetMaxNbFramesByDeltaTime()
        {
            return GetMainWorld().EntityManager
                                 .GetComponentData<MaxFixedFrameByDeltaTimeComponentData>(_entityMaxFixedFrameByDeltaTime)
                                 .Value;
        }

        /// <summary>
        /// Update <see cref="FixedStepSimulationSystemGroup"/> fixedDeltaTimeSimulation
        /// </summary>
        public void UpdateFixedDeltaTime()
        {
            // The step depends only on the serialized frames per second, e.g. 60 gives about
            // 0.01667 s; a value of 0 gives infinity.
            float newFixedDeltaTime = 1f / _nbFixedDeltaTimeFrameBySecond;
            // Skips all writes when the step is unchanged, so repeated calls cost nothing.
            if (newFixedDeltaTime != _fixedDeltaTime)
            {
                _fixedDeltaTime = newFixedDeltaTime;

                World theWorld = GetMainWorld();

                if (theWorld != null)
                {
                    if (_fixedStepSimulationSystemGroup != null)
                    {
                        _fixedStepSimulationSystemGroup.Timestep = _fixedDeltaTime;
                    }

                    // Singleton and catch-up updates run only in play mode; outside it only the
                    // group timestep is set.
                    if (Application.isPlaying)
                    {
                        // Then set the fixed delta time value and update the catchup manager
                        TrySetFixedDeltaTimeComponent(_fixedDeltaTime);
                        UpdateMaxNbFramesByDeltaTime();
                    }
                }
            }
        }

        private void UpdateMaxNbFramesByDeltaTime()
        {
            // Frames needed to cover the catch-up window, plus one; e.g. 0.06 s at 60 fps gives
            // 3.6 + 1, stored as 4. The byte cast wraps past 255.
            SetMaxNbFramesByDeltaTime((byte)(MaximumCatchupDeltaTime * _nbFixedDeltaTimeFrameBySecond + 1.0f));

            // Pass the updated value to the system,as it's used in the JobifiedCatchupTimeSystem
            _commonUpdateWorldTimeSystem = GetMainWorld().GetOrCreateSystemManaged<CommonUpdateWorldTimeSystem>();
            _commonUpdateWorldTimeSystem.SetMaxRateManagerCatchupDeltaTime(MaximumCatchupDeltaTime);
        }
        #endregion // Time

        #region Utils
        #region World

        /// <summary>
        /// Every operation in this manager targets Unity's default injection world; this returns
        /// null once that world is disposed.
        /// </summary>
        public World GetMainWorld()
        {
            return World.DefaultGameObjectInjectionWorld;
        }
        #endregion // World
        #endregion // Utils

        #region Systems
        public void SetCatchUpTimeActivated(bool catchUpTimeActivated, bool forceSynchronisation = false)
        {
            // Needs _commonUpdateWorldTimeSystem to be set, so InitializeManager must have run
            // before this is called.
            _commonUpdateWorldTimeSystem.SetCatchUpTimeActivated(catchUpTimeActivated, forceSynchronisation);
        }

        /// <summary>
        /// Enable <see cref="SimulationSystemGroup"/> if it exists
        /// </summary>
        /// <param name="synchronizeCatchupManager">On <see langword="true"/>, <see cref="CommonDOTSManager"/> will update the <see cref="JobifiedCatchUpTimeManager"/> value of each systems</param>
        public void EnableSimulationGroup(bool synchronizeCatchupManager)
        {
            SimulationSystemGroup theSimulationSystemGroup = GetMainWorld().GetExistingSystemManaged<SimulationSystemGroup>();
            if (theSimulationSystemGroup != null)
            {
                theSimulationSystemGroup.Enabled = true;
                // Catch-up state is always resynchronised with force; the
                // synchronizeCatchupManager argument is not read.
                SetCatchUpTimeActivated(_catchUpTimeActivated, true);
            }
        }

        /// <summary>
        /// Disable <see cref="SimulationSystemGroup"/> if it exists
        /// </summary>
        public void DisableSimulationGroup()
        {
            SimulationSystemGroup theSimulationSystemGroup = GetMainWorld().GetExistingSystemManaged<SimulationSystemGroup>();
            if (theSimulationSystemGroup != null)
            {
                theSimulationSystemGroup.Enabled = false;
            }
        }

        /// <summary>
        /// Enable <see cref="FixedStepSimulationSystemGroup"/> if it exists
        /// </summary>
        /// <param name="synchronizeCatchupManager">On <see langword="true"/>, <see cref="CommonDOTSManager"/> will update the <see cref="JobifiedCatchUpTimeManager"/> value of each systems</param>
        public void EnableFixedStepSimulationGroup(bool synchronizeCatchupManager)
        {
            FixedStepSimulationSystemGroup theFixedStepSimulationSystemGroup = GetMainWorld().GetExistingSystemManaged<FixedStepSimulationSystemGroup>();
            // Resynchronises only when the group was actually disabled, so repeated enables do
            // nothing.
            if (theFixedStepSimulationSystemGroup != null && !theFixedStepSimulationSystemGroup.Enabled)
            {
                theFixedStepSimulationSystemGroup.Enabled = true;
                SetCatchUpTimeActivated(_catchUpTimeActivated, true);
            }
        }

        /// <summary>
        /// Disable <see cref="FixedStepSimulationSystemGroup"/> if it exists
        /// </summary>
        public void DisableFixedStepSimulationGroup()
        {
            FixedStepSimulationSystemGroup theFixedStepSimulationSystemGroup = GetMainWorld().GetExistingSystemManaged<FixedStepSimulationSystemGroup>();
            if (theFixedStepSimulationSystemGroup != null)
            {
                theFixedStepSimulationSystemGroup.Enabled = false;
            }
        }
        #endregion
        #endregion // Routines
        #endregion // Methods
    }
}
