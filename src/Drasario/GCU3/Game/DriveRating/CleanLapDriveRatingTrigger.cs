/*
 * Awards drive-rating points for a lap driven without any other trigger going negative. Race
 * marker events from the actor's race module drive the state: each crossing of a RaceStart marker
 * closes the running lap and opens a new one assumed clean, and TryUpdateTrigger drops that
 * assumption when a sibling trigger holds negative points. A lap that closes clean is kept in a
 * flag that AreConditionsMet reports once, or that Stop turns into points directly.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Markers;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(CleanLapDriveRatingTriggerSettings), typeof(CleanLapDriveRatingTrigger))]
    public sealed class CleanLapDriveRatingTrigger : IDriveRatingTrigger<CleanLapDriveRatingTriggerSettings, CleanLapDriveRatingTriggerData>
    {
        #region FIELDS

        /// <summary>
        /// True between a RaceStart crossing of an unfinished race and the next RaceEnd or
        /// finishing crossing; while false, TryUpdateTrigger yields no points.
        /// </summary>
        private bool _isRacing;

        private bool _isCurrentLapClean;
        /// <summary>
        /// Set when a lap closes clean and cleared as soon as it is reported or paid out, so one
        /// lap counts once.
        /// </summary>
        private bool _completedCleanLap;

        #endregion

        #region PROPERTIES

        public bool CompletedCleanLap => _completedCleanLap;

        #endregion

        #region CONSTRUCTORS

        public CleanLapDriveRatingTrigger(
            CleanLapDriveRatingTriggerSettings settings,
            CleanLapDriveRatingTriggerData data,
            IVehicleActor actor,
            DriveRatingActorModule owner) : base(settings, data, actor, owner)
        { }
        #endregion

        #region API

        public override void Dispose()
        {
            if (Actor.RaceModule != null)
            {
                this.Actor.RaceModule.RaceMarkerCrossed -= OnRaceMarkerCrossed;
            }
            base.Dispose();
        }

        public override void Initialize()
        {
            base.Initialize();

            if (Actor.RaceModule != null)
            {
                this.Actor.RaceModule.RaceMarkerCrossed += OnRaceMarkerCrossed;
            }

            // The lap under way at initialization is not counted: the first RaceStart crossing
            // finds this false, awards nothing and only then opens a clean lap.
            _isCurrentLapClean = false;
            _completedCleanLap = false;
        }

        public override bool TryUpdateTrigger(float deltaTime, out float points, int modifier = 0)
        {
            if (!_isRacing)
            {
                points = 0;
                return false;
            }

            // Scans Owner.Triggers rather than only the active ones and skips itself; a negative
            // CumulatedPoints on any other trigger spoils the whole current lap.
            foreach (var item in Owner.Triggers)
            {
                if (item != this && item.CumulatedPoints < 0)
                {
                    _isCurrentLapClean = false;
                    break;
                }
            }

            return base.TryUpdateTrigger(deltaTime, out points, modifier);
        }

        #endregion

        #region PRIVATE

        protected override bool AreConditionsMet()
        {
            if (_completedCleanLap)
            {
                _completedCleanLap = false;
                return true;
            }
            return false;
        }

        public override void Reset()
        {
            _isRacing = false;

            _isCurrentLapClean = false;
            _completedCleanLap = false;
            base.Reset();
        }

        public override void Stop()
        {
            // Once _isRacing is false, TryUpdateTrigger returns before the base update, so a lap
            // flagged clean by the finishing crossing would stay unpaid; Stop adds its points to
            // the owner directly, priced with 0.
            if (_completedCleanLap)
            {
                _completedCleanLap = false;
                Owner.DriveRatingPoints += Data.ComputeDriveRatingPoints(0);
            }

            base.Stop();
        }

        private void OnRaceMarkerCrossed(object sender, RaceMarkerCrossedEventArgs markerArgs)
        {
            if (markerArgs.RaceMarker is RaceStart)
            {
                // Trace: crossing 1 finds the lap not clean and opens a clean one; a penalty then
                // sets it false; crossing 2 awards nothing and reopens; crossing 3, after a lap
                // with no penalty, sets _completedCleanLap.
                _isRacing = !markerArgs.IsRaceFinished;

                if (_isCurrentLapClean)
                {
                    _completedCleanLap = true;
                }

                _isCurrentLapClean = true;
            }
            if (markerArgs.RaceMarker is RaceEnd)
            {
                _isRacing = false;
            }
        }

        #endregion
    }
}
