/*
 * Unlocks the achievement as soon as any under-truck drive-rating trigger on the hero vehicle
 * fires during a race. Race start subscribes to Activated on each IUnderTruckDriveRatingTrigger in
 * the hero's DriveRatingActorModule and keeps those triggers in a list. Race finish, unlock and
 * Dispose detach the handler from every listed trigger. The subscription pattern matches the
 * grazing agent, but this agent unlocks directly instead of calling a subclass.
 */
namespace Drasario.GCU3.Achievements
{
    using System.Collections.Generic;
    using Drasario.Common;
    using Drasario.GCU3.Game.DriveRating;
    using UnityEngine;

    /// <summary>
    /// <see cref="IAchievementAgent"/> implementation for the achievement.<br/>
    /// The player is under a truck.
    /// </summary>
    internal sealed class UnderTruckAchievement : IRaceAchievementAgent
    {
        #region Private Fields

        /// <summary>
        /// Triggers carrying this agent's handler, kept so it can be detached. The list is not
        /// cleared between races, only in Dispose.
        /// </summary>
        private List<IUnderTruckDriveRatingTrigger> _underTruckDriveRatingTriggers;

        #endregion

        #region Constructors

        public UnderTruckAchievement(AchievementParameter achievementParameter) : base(achievementParameter)
        {
            _underTruckDriveRatingTriggers = new List<IUnderTruckDriveRatingTrigger>();
        }

        #endregion

        #region Unregister Events

        private void UnregisterUnderTruckTriggerEvents()
        {
            if (_underTruckDriveRatingTriggers == null)
            {
                return;
            }

            // The count is read once; detaching does not change the list.
            for (int index = _underTruckDriveRatingTriggers.Count, i = 0; i < index; i++)
            {
                _underTruckDriveRatingTriggers[i].Activated -= OnUnderTruckDriveRatingActivated;
            }
        }

        #endregion

        #region Listen Events

        private void ListenUnderTruckTriggerEvent()
        {
            // Detaching first keeps a trigger from receiving the handler twice if a race starts
            // while earlier triggers are still attached.
            UnregisterUnderTruckTriggerEvents();

            if (HeroRacer == null)
            {
                IDrasarioLogger.LogError<GCU3AchievementLoggerTag.UnderTruckAchievementTag>(GetType().Name, "The IRacer for the hero is null.");
                return;
            }

            if (!HeroRacer.VehicleActor.TryGetFirstModule(out DriveRatingActorModule driveRatingActorModule))
            {
                IDrasarioLogger.LogError<GCU3AchievementLoggerTag.UnderTruckAchievementTag>(GetType().Name, "There are no DriveRatingActorModule in the hero Actor.");
                return;
            }

            // A null Triggers list counts as zero, so nothing is subscribed.
            int triggerCount = driveRatingActorModule.Triggers?.Count ?? 0;
            for (int index = 0; index < triggerCount; index++)
            {
                // Other trigger kinds are skipped.
                if (!(driveRatingActorModule.Triggers[index] is IUnderTruckDriveRatingTrigger driveRatingTrigger))
                {
                    continue;
                }

                driveRatingTrigger.Activated += OnUnderTruckDriveRatingActivated;
                _underTruckDriveRatingTriggers.Add(driveRatingTrigger);
            }
        }

        #endregion

        #region Event Handlers

        private void OnUnderTruckDriveRatingActivated(IDriveRatingTrigger driveRatingTrigger, IDriveRatingTriggerSettings settings, string displayName)
        {
            // Only the type is checked; the settings and display name are not used.
            if (!(driveRatingTrigger is IUnderTruckDriveRatingTrigger))
            {
                IDrasarioLogger.LogWarning<GCU3AchievementLoggerTag.UnderTruckAchievementTag>(GetType().Name, "Receive an \"Activated\" event from a IDriveRatingTrigger which is not a IUnderTruckDriveRatingTrigger. This shouldn't happen.");
                return;
            }

            // The handlers stay attached until OnAchievementUnlocked runs after the store answers.
            // Each activation before that calls UnlockAchievement again.
            UnlockAchievement();
        }

        #endregion

        #region IAchievementAgent

        public override void Dispose()
        {
            UnregisterUnderTruckTriggerEvents();

            _underTruckDriveRatingTriggers?.Clear();
            _underTruckDriveRatingTriggers = null;

            base.Dispose();
        }

        #endregion

        #region IRacerAchievementAgent

        protected override void OnRaceStarted()
        {
            base.OnRaceStarted();

            ListenUnderTruckTriggerEvent();
        }

        protected override void OnRaceFinished(bool gaveUp)
        {
            base.OnRaceFinished(gaveUp);

            // Only detaches handlers; the next race start subscribes again.
            UnregisterUnderTruckTriggerEvents();
        }

        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();

            // Detaching stops further unlock requests during this race; the next race start
            // subscribes again.
            UnregisterUnderTruckTriggerEvents();
        }

        #endregion
    }
}
