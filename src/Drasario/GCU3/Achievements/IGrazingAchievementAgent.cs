/*
 * Passes activations of the hero vehicle's grazing-traffic drive-rating triggers to the abstract
 * OnGrazingTrafficDriveRatingActivated, one race at a time. On race start it drops earlier
 * subscriptions, finds the hero's DriveRatingActorModule and subscribes to Activated on each
 * trigger that implements IGrazingTrafficDriveRatingTrigger. Race finish, unlock and Dispose
 * detach them. The private handler narrows the trigger type before calling the subclass. HeroRacer
 * and the race hooks come from IRaceAchievementAgent.
 */
namespace Drasario.GCU3.Achievements
{
    using System.Collections.Generic;
    using Drasario.Common;
    using Drasario.GCU3.Game.DriveRating;
    using Drasario.Racing.Actor.VehicleActor;

    /// <summary>
    /// Base class for achievement that require IGrazingTrafficDriveRatingTrigger
    /// </summary>
    internal abstract class IGrazingAchievementAgent : IRaceAchievementAgent
    {
        #region Private Fields

        /// <summary>
        /// Triggers that carry this agent's handler. They are not removed after detaching; only
        /// Dispose clears the list.
        /// </summary>
        private List<IGrazingTrafficDriveRatingTrigger> _grazingTrafficDriveRatingTriggers;

        #endregion

        #region Constructors

        internal IGrazingAchievementAgent(AchievementParameter achievementParameter) : base(achievementParameter)
        {
            _grazingTrafficDriveRatingTriggers = new List<IGrazingTrafficDriveRatingTrigger>();
        }

        #endregion

        #region Unregister Events

        /// <summary>
        /// Detaches the handler from every stored trigger but keeps the triggers in the list.
        /// Removing a handler that is not attached does nothing, so a repeated call changes
        /// nothing.
        /// </summary>
        protected void UnregisterGrazingTriggerEvents()
        {
            if (_grazingTrafficDriveRatingTriggers == null)
            {
                return;
            }

            for (int index = _grazingTrafficDriveRatingTriggers.Count, i = 0; i < index; i++)
            {
                _grazingTrafficDriveRatingTriggers[i].Activated -= OnGrazingTrafficDriveRatingActivated;
            }
        }

        #endregion

        #region Listen Events

        private void ListenGrazingTriggerEvent()
        {
            // Detaching first keeps a trigger from receiving the handler twice when a new race
            // starts while earlier triggers are still attached.
            UnregisterGrazingTriggerEvents();

            if (HeroRacer == null)
            {
                IDrasarioLogger.LogError<GCU3AchievementLoggerTag.GentleRunAchievementTag>(GetType().Name, "The IRacer for the hero is null.");
                return;
            }

            if (!HeroRacer.VehicleActor.TryGetFirstModule(out DriveRatingActorModule driveRatingActorModule))
            {
                IDrasarioLogger.LogError<GCU3AchievementLoggerTag.GentleRunAchievementTag>(GetType().Name, "There are no DriveRatingActorModule in the hero Actor.");
                return;
            }

            // A null Triggers list counts as zero, so nothing is subscribed.
            int triggerCount = driveRatingActorModule.Triggers?.Count ?? 0;
            for (int index = 0; index < triggerCount; index++)
            {
                // Triggers of other kinds are skipped; the pattern also binds the typed variable
                // used below.
                if (!(driveRatingActorModule.Triggers[index] is IGrazingTrafficDriveRatingTrigger driveRatingTrigger))
                {
                    continue;
                }

                driveRatingTrigger.Activated += OnGrazingTrafficDriveRatingActivated;
                _grazingTrafficDriveRatingTriggers.Add(driveRatingTrigger);
            }
        }

        #endregion

        #region Event Handlers

        private void OnGrazingTrafficDriveRatingActivated(IDriveRatingTrigger driveRatingTrigger, IDriveRatingTriggerSettings settings, string displayName)
        {
            if (!(driveRatingTrigger is IGrazingTrafficDriveRatingTrigger grazingTrafficDriveRatingTrigger))
            {
                IDrasarioLogger.LogWarning<GCU3AchievementLoggerTag>(GetType().Name, "Receive an \"Activated\" event from a IDriveRatingTrigger which is not a IGrazingTrafficDriveRatingTrigger. This shouldn't happen.");
                return;
            }

            // The typed argument makes overload resolution pick the abstract overload of the same
            // name.
            OnGrazingTrafficDriveRatingActivated(grazingTrafficDriveRatingTrigger);
        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Implementations decide what a grazing activation counts toward and when to call
        /// UnlockAchievement.
        /// </summary>
        protected abstract void OnGrazingTrafficDriveRatingActivated(IGrazingTrafficDriveRatingTrigger grazingTrafficDriveRatingTrigger);

        #endregion

        #region IAchievementAgent

        public override void Dispose()
        {
            UnregisterGrazingTriggerEvents();

            _grazingTrafficDriveRatingTriggers?.Clear();
            _grazingTrafficDriveRatingTriggers = null;

            base.Dispose();
        }

        #endregion

        #region IRacerAchievementAgent

        protected override void OnRaceStarted()
        {
            base.OnRaceStarted();

            // Runs after the base hook, so HeroRacer is read once the base class has handled the
            // race start.
            ListenGrazingTriggerEvent();
        }

        protected override void OnRaceFinished(bool gaveUp)
        {
            base.OnRaceFinished(gaveUp);

            // Only detaches handlers; the next race start subscribes again.
            UnregisterGrazingTriggerEvents();
        }

        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();

            // An unlock ends listening for the current race, but the next OnRaceStarted subscribes
            // again.
            UnregisterGrazingTriggerEvents();
        }

        #endregion
    }
}
