/*
 * Rewards an unbroken run of fixed-length track sections with points that grow with the number of
 * sections cleared. Each update turns the racing-line cache's lap index and normalized distance
 * into a running distance, adds the change to the current section, and restarts the run when any
 * active trigger holds negative points; AreConditionsMet closes a section once its length is
 * reached. Racing begins at the first marker crossing after initialization or reset and ends at
 * the race-end marker. A passives game-mode module, when present, supplies a modifier for the
 * points of the section about to close.
 */
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.GCU3.GameModes;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using Drasario.RacingLine.DOTS;
using Unity.Entities;

namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(CleanSectionDriveRatingTriggerSettings), typeof(CleanSectionDriveRatingTrigger))]
    public sealed class CleanSectionDriveRatingTrigger : IDriveRatingTrigger<CleanSectionDriveRatingTriggerSettings, CleanSectionDriveRatingTriggerData>
    {
        /// <summary>
        /// Key passed with the simulated points when asking the passives module for a modifier.
        /// </summary>
        public const string CLEAN_SECTION_PASSIVE_FLAG = "CLEAN_SECTION_PASSIVE_FLAG";
        
        #region FIELDS

        private RacingLineDataCacheSystem _racingLineDataCacheSystem = null;
        private bool _isRacing = false;
        /// <summary>
        /// _totalCrossedDistance is the absolute distance at the last read; _currentCrossedDistance
        /// is what has been covered in the section under way.
        /// </summary>
        private float _totalCrossedDistance = 0;
        private float _currentCrossedDistance = 0;
        private int _sectionCount = 0;
        private PassivesGamemodeModule _passivesGamemodeModule = null;

        private Entity _entity = Entity.Null;
        /// <summary>
        /// Stays -1 unless Initialize finds a racing-line management module to supply the length.
        /// </summary>
        private float _trackLength = -1;

        #endregion

        #region CONSTRUCTORS

        public CleanSectionDriveRatingTrigger(
            CleanSectionDriveRatingTriggerSettings settings,
            CleanSectionDriveRatingTriggerData data,
            IVehicleActor actor,
            DriveRatingActorModule owner)
            : base(settings, data, actor, owner)
        { }

        #endregion

        #region API

        public override void Dispose()
        {
            _entity = Entity.Null;
            _racingLineDataCacheSystem = null;
            if (Actor.RaceModule != null)
            {
                this.Actor.RaceModule.RaceMarkerCrossed -= OnFirstRaceMarkerCrossed;
                this.Actor.RaceModule.RaceEndMarkerCrossed -= OnRaceMarkerCrossed;
            }
            base.Dispose();
        }

        public override void Initialize()
        {
            base.Initialize();
            var world = CommonDOTSManager.Instance.GetMainWorld();
            _racingLineDataCacheSystem = world.GetExistingSystemManaged<RacingLineDataCacheSystem>();

            if (Actor.DynamicsModule != null)
            {
                // The ECS entity is the key for this vehicle's racing-line data; without a
                // dynamics module it stays Entity.Null and distance never advances.
                _entity = Actor.DynamicsModule.Dynamics.EntityECS;
            }
            if (Actor.RaceModule != null)
            {
                // OnFirstRaceMarkerCrossed listens to every marker but unsubscribes itself, so
                // only the first crossing starts racing; the race-end marker stops it.
                this.Actor.RaceModule.RaceMarkerCrossed += OnFirstRaceMarkerCrossed;
                this.Actor.RaceModule.RaceEndMarkerCrossed += OnRaceMarkerCrossed;
            }

            var gameMode = GameModeManager.Instance.CurrentGameMode;
            if (gameMode.TryGetFirstModuleOfType<IRacingLineManagementModule>(out var gameModeModule))
            {
                _trackLength = gameModeModule.GetTrackLength();
            }

            gameMode.TryGetFirstModuleOfType<PassivesGamemodeModule>(out _passivesGamemodeModule);
        }

        public override bool TryUpdateTrigger(float deltaTime, out float points, int modifier = 0)
        {
            if (!_isRacing)
            {
                points = 0;
                return false;
            }

            if (_entity != Entity.Null && _racingLineDataCacheSystem.TryGetMostRecentFrameRacingLineUserData(_entity, out var userData))
            {
                var lastDistanceCrossed = _totalCrossedDistance;
                // Example: with a track length of 2000, lap index 1 and normalized distance 0.25
                // give 2500; after a previous read of 2400, 100 is added to the current section.
                // After a reset the previous read is 0, so the first delta is the full distance.
                var distanceCrossed = (userData.lapIndex + userData.rankingNormalizedDistance) * _trackLength; ;
                var deltaDistanceCrossed = distanceCrossed - lastDistanceCrossed;
                _currentCrossedDistance += deltaDistanceCrossed;
                _totalCrossedDistance = distanceCrossed;
            }


            // No trigger is skipped: a negative CumulatedPoints anywhere in the active set breaks
            // the run, returning both the count and the partial section to 0.
            foreach (var item in Owner.ActiveTriggers)
            {
            
                if (item.CumulatedPoints < 0)
                {
                    _sectionCount = 0;
                    _currentCrossedDistance = 0;
                }
            }

            //Apply modifier to show base score
            if (IsCrossedDistanceSuperiorToSectionLength() && _passivesGamemodeModule != null)
            {
                // Uses _sectionCount + 1, the count this section gives once AreConditionsMet adds
                // it, so the modifier is sized for the points about to be earned.
                float simulatedPoints = Data.ComputeDriveRatingPoints(_sectionCount + 1);
                modifier = _passivesGamemodeModule.GetValueModifierToApply(
                    (int)simulatedPoints,
                    CLEAN_SECTION_PASSIVE_FLAG);
            }

            return base.TryUpdateTrigger(deltaTime, out points, modifier);
        }
        #endregion
        #region PRIVATE

        protected override bool AreConditionsMet()
        {
            if (IsCrossedDistanceSuperiorToSectionLength())
            {
                // Example: with SectionLength 106 and 110 covered, the count goes from 2 to 3 and
                // the 4 units past the boundary are dropped rather than carried into the next
                // section.
                _sectionCount += 1;
                _currentCrossedDistance = 0;
                return true;
            }

            return false;
        }

        private bool IsCrossedDistanceSuperiorToSectionLength() => _currentCrossedDistance >= Data.SectionLength;

        protected override float ComputeDriveRatingPoints(float deltaTime)
        {
            return Data.ComputeDriveRatingPoints(_sectionCount);
        }

        protected override string GetAlternativeDisplayName()
        {
            // Example: with MinComboBeforeDisplay 3, a count of 2 shows only DisplayName; a count
            // of 3 appends DisplayNameExtension with %%count%% replaced by 3.
            if (Settings.MinComboBeforeDisplay > _sectionCount)
                return Settings.DisplayName;

            return Settings.DisplayName + " " + Settings.DisplayNameExtension.Replace("%%count%%",_sectionCount.ToString());
        }

        public override void Reset()
        {
            _isRacing = false;

            _totalCrossedDistance = 0;
            _currentCrossedDistance = 0;
            _sectionCount = 0;
            if (Actor.RaceModule != null)
                this.Actor.RaceModule.RaceMarkerCrossed += OnFirstRaceMarkerCrossed;
            base.Reset();
        }

        private void OnFirstRaceMarkerCrossed(object sender, RaceMarkerCrossedEventArgs markerArgs)
        {
            this.Actor.RaceModule.RaceMarkerCrossed -= OnFirstRaceMarkerCrossed;
            _isRacing = true;
        }

        private void OnRaceMarkerCrossed(object sender, RaceMarkerCrossedEventArgs markerArgs)
        {
            _isRacing = false;
        }


        #endregion
    }
}
