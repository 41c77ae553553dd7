/*
 * Shows drive-rating notifications for one racer's vehicle. Initialize subscribes to the rating
 * module's trigger activation and deactivation events and to the race module's restart event, and
 * hides every view. A newly activated trigger normally fills the main notification. When the main
 * notification is already shown and updated, its trigger is pushed onto a stack and a pooled side
 * notification shows the new one instead. When a notification stops, the stack is popped until a
 * trigger with nonzero points is found, and that trigger is replayed on the main notification;
 * when a notification hides, the tiers display may be shown. Pause and resume are forwarded to the
 * main notification, the active side notifications and the tiers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Game.DriveRating;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.UI.DriveRating
{
    /// <summary>
    /// UI component that displays drive rating notifications as the player achieves
    /// different performance objectives during a race.
    /// </summary>
    public sealed class DriveRatingNotifierUI : MonoBehaviour, IRacerViewComponent, IPausable
    {
        /// <summary> 
        /// Struct to hold data related to drive rating triggers. 
        /// </summary>
        public struct DriveRatingTriggerData
        {
            private IDriveRatingTrigger _trigger;
            public IDriveRatingTrigger Trigger { get => _trigger; }

            private IDriveRatingTriggerSettings _settings;
            public IDriveRatingTriggerSettings Settings { get => _settings; }

            /// <summary>
            /// A null or empty value makes OnTriggerActivated fall back to Settings.DisplayName.
            /// </summary>
            private string _alternativeDisplayName;
            public string AlternativeDisplayName { get => _alternativeDisplayName; }

            /// <summary>
            /// Snapshot of a displaced main-notification trigger, kept on the stack so
            /// OnNotificationStopped can replay it later through OnTriggerActivated.
            /// </summary>
            public DriveRatingTriggerData(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings triggerSettings, string alternativeDisplayName = null)
            {
                _trigger = trigger;
                _settings = triggerSettings;
                _alternativeDisplayName = alternativeDisplayName;
            }
        }

        [SerializeField] [Header("Notification")]
        private DriveRatingNotificationUI _mainNotification;
        [SerializeField]
        private List<DriveRatingNotificationUI> _sideNotifications;

        [SerializeField] [Header("Tiers")]
        private DriveRatingTiersUI _tiers;
        /// <summary>
        /// Passed as the Show duration for OnActivation triggers, on both the main and the side
        /// notifications.
        /// </summary>
        [SerializeField]
        private float _minimumDisplayDurationInS = 1.06f; // That's the duration of the show + hide animations
        [SerializeField]
        private float _tiersDisplayDelayInS = 2f;
        /// <summary>
        /// Forwarded to the tiers' Show call in OnNotificationHidden.
        /// </summary>
        [SerializeField]
        private bool _bumpLastCompletedTierOnly = false;
        /// <summary>
        /// Initialize overwrites this with the rating module's DisplayTiers; when it is false,
        /// activations skip _tiers.Initialize.
        /// </summary>
        private bool _displayTiers = true;

        private IVehicleActorRaceModule _raceModule;
        private DriveRatingActorModule _ratingModule;
        /// <summary>
        /// Last-in-first-out store of main-notification triggers displaced by newer activations;
        /// entries whose trigger is back to exactly zero points are discarded when read.
        /// </summary>
        private Stack<DriveRatingTriggerData> _triggersStack;
        /// <summary>
        /// Side notifications free to be picked; notifications move between this list and
        /// _activeSideNotifications, from here to active in GetRandomSideNotification and back in
        /// OnTriggerDeactivated.
        /// </summary>
        private List<DriveRatingNotificationUI> _sideNotificationsPool;
        /// <summary>
        /// Ordered by activation, so when the pool is empty GetRandomSideNotification recycles the
        /// entry at the head.
        /// </summary>
        private List<DriveRatingNotificationUI> _activeSideNotifications;

        /// <summary>
        /// Each block is guarded because Initialize may return early (no rating module, or no
        /// triggers), which leaves the stack and both lists null; removing a handler that was never
        /// added is harmless in C#.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe from events
            if (_mainNotification != null)
            {
                _mainNotification.NotificationHidden -= OnNotificationHidden;
                _mainNotification.NotificationStopped -= OnNotificationStopped;
            }

            if (_raceModule != null)
            {
                _raceModule.RaceRestartedEvent -= OnRaceRestarted;
                _raceModule = null;
            }

            if (_ratingModule != null)
            {
                _ratingModule.TriggerActivated -= OnTriggerActivated;
                _ratingModule.TriggerDeactivated -= OnTriggerDeactivated;
                _ratingModule = null;
            }

            if (_triggersStack != null)
            {
                _triggersStack.Clear();
                _triggersStack = null;
            }

            // Delete main notification
            if (_mainNotification != null)
            {
                _mainNotification.Delete();
            }

            // Unregister from pause manager
            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.UnregisterPausable(this);
            }

            if (_sideNotificationsPool != null)
            {
                _sideNotificationsPool.Clear();
                _sideNotificationsPool = null;
            }

            if (_activeSideNotifications != null)
            {
                _activeSideNotifications.Clear();
                _activeSideNotifications = null;
            }
        }

        // interface: IRacerViewComponent
        public void Initialize(RacerView racerView)
        {
            // The race-module subscription happens before the early exit, so restart events still
            // reach OnRaceRestarted when the component disables itself.
            IVehicleActor vehicleActor = racerView.Racer.VehicleActor;

            // Race restart part
            if (vehicleActor.RaceModule != null)
            {
                _raceModule = vehicleActor.RaceModule;
                _raceModule.RaceRestartedEvent += OnRaceRestarted;
            }

            // If the actor module is not found or has no triggers, disable the UI component
            if (!vehicleActor.TryGetFirstModule(out _ratingModule) || !_ratingModule.HasTriggers)
            {
                // Returning here skips PauseManager registration and leaves the stack and lists
                // null.
                gameObject.SetActive(false);
                return;
            }

            // Set up tiers display
            _displayTiers = _ratingModule.DisplayTiers;

            // Set up trigger events
            _ratingModule.TriggerActivated += OnTriggerActivated;
            _ratingModule.TriggerDeactivated += OnTriggerDeactivated;

            // Initialize the triggers stack
            _triggersStack = new Stack<DriveRatingTriggerData>();

            // Set up notifications
            _mainNotification.NotificationHidden += OnNotificationHidden;
            // These handlers read _triggersStack, so they are attached only after the stack is
            // created.
            _mainNotification.NotificationStopped += OnNotificationStopped;
            _mainNotification.Hide(animate: false);

            foreach (DriveRatingNotificationUI notification in _sideNotifications)
            {
                notification.NotificationHidden += OnNotificationHidden;
                notification.NotificationStopped += OnNotificationStopped;
                notification.Hide(animate: false);
            }

            // Hide tiers by default
            _tiers.Hide(animate: false);

            // Register to pause manager
            PauseManager.Instance.RegisterPausable(this);

            // Ini notifications pool
            if (_sideNotificationsPool != null)
            {
                _sideNotificationsPool.Clear();
            }

            // A new list copies the serialized one, so removing from the pool leaves
            // _sideNotifications intact.
            _sideNotificationsPool = new List<DriveRatingNotificationUI>(_sideNotifications);

            // Init active notifications list
            if (_activeSideNotifications != null)
            {
                _activeSideNotifications.Clear();
            }

            _activeSideNotifications = new List<DriveRatingNotificationUI>();
        }

        /// <summary>
        /// Picks a random free side notification, or recycles the head of the active list when none
        /// is free, and appends the result to the active list. With two side notifications both
        /// active, a third request reuses the one activated first and moves it to the end.
        /// </summary>
        private DriveRatingNotificationUI GetRandomSideNotification()
        {
            int count = _sideNotificationsPool.Count;
            DriveRatingNotificationUI notification;

            if (count > 0) // Get random from pool
            {
                // Unity's integer Range excludes the maximum, so the index stays within 0 to count
                // - 1.
                int index = UnityEngine.Random.Range(0, count);
                notification = _sideNotificationsPool[index];
                _sideNotificationsPool.RemoveAt(index);
            }
            else // Find free one in the active notifications
            {
                notification = _activeSideNotifications.GetFirst();
                _activeSideNotifications.RemoveFirst();
            }

            _activeSideNotifications.Add(notification);

            // Hide to cancel any exit animations and reset the state
            notification.Hide(animate: false);

            return notification;
        }

        #region UI Notifications
        /// <summary>
        /// If the main notification is shown and updated, its trigger is stacked and a side
        /// notification takes the new one; if it is shown but not updated, it is cut and reused.
        /// Otherwise it is filled directly. OnNotificationStopped also calls this to replay a
        /// stacked trigger.
        /// </summary>
        private void OnTriggerActivated(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings, string alternativeDisplayName = null)
        {
            string displayName = string.IsNullOrEmpty(alternativeDisplayName) ? settings.DisplayName : alternativeDisplayName;

            // If show already playing, play the hit effect and use the side notification instead of the main one
            if (_mainNotification.IsShown)
            {
                if (_mainNotification.IsShownAndUpdated)
                {
                    // Saves what the main notification currently displays so it can be shown again
                    // once the main notification stops.
                    _triggersStack.Push(new DriveRatingTriggerData(_mainNotification.Trigger, _mainNotification.Settings, _mainNotification.Name));

                    // Assign and show a random notification from the pool
                    DriveRatingNotificationUI notification = GetRandomSideNotification();
                    // Points are rounded for display with Mathf.RoundToInt, which rounds halves to
                    // even, so 12.5 shows as 12 and 13.5 as 14.
                    notification.Initialize(trigger, settings, displayName, Mathf.RoundToInt(trigger.CumulatedPoints));

                    // Show / bump tiers
                    if (_displayTiers)
                    {
                        // The tiers record the trigger only when nothing is recorded yet or this
                        // scoring type ranks higher than the stored one.
                        _tiers.Initialize(trigger, settings.ScoringType);
                    }

                    // Show for animation only, we don't care about the tiers update
                    if (settings.ScoringType == TriggerScoringType.OnActivation)
                    {
                        // Only OnActivation triggers show the side notification; for other scoring
                        // types it stays initialized but hidden.
                        notification.Show(animate: true, duration: _minimumDisplayDurationInS, false);
                    }

                    return;
                }

                // The main notification is shown but not updated, so it is hidden instantly and
                // reused for the new trigger below.
                _mainNotification.Hide(animate: false);
            }

            // No animation playing, assign and show notification
            _mainNotification.Initialize(trigger, settings, displayName, Mathf.RoundToInt(trigger.CumulatedPoints));

            // Update tiers
            if (_displayTiers)
            {
                _tiers.Initialize(trigger, settings.ScoringType);
            }

            // On activation trigger: show notifications if needed based on scoring model
            if (settings.ScoringType == TriggerScoringType.OnActivation)
            {
                _mainNotification.Show(animate: true, duration: _minimumDisplayDurationInS, false);
            }

            // During activation trigger: start checking till the trigger is deactivated or its cumulated points go back to 0
            if (settings.ScoringType == TriggerScoringType.DuringActivation)
            {
                // No fixed duration is passed here; for this trigger, OnTriggerDeactivated is what
                // hides the main notification, with animation.
                _mainNotification.Show(animate: true, duration: -1, true);
            }
        }

        /// <summary>
        /// A matching main notification is hidden with animation. A matching side notification is
        /// only returned to the pool, not hidden, and the search stops at the first match. Triggers
        /// matching neither are ignored.
        /// </summary>
        private void OnTriggerDeactivated(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings)
        {
            // Check if trigger belongs to the main notification
            if (trigger == _mainNotification.Trigger)
            {
                _mainNotification.Hide(animate: true);
                return;
            }

            // Find the related side notification
            DriveRatingNotificationUI[] notifications = new DriveRatingNotificationUI[_activeSideNotifications.Count];
            _activeSideNotifications.CopyTo(notifications);

            foreach (DriveRatingNotificationUI notification in notifications)
            {
                if (trigger == notification.Trigger)
                {
                    _sideNotificationsPool.Add(notification);
                    _activeSideNotifications.Remove(notification);
                    return;
                }
            }
        }
        #endregion UI Notifications

        #region UI Tiers
        /// <summary>
        /// Runs whenever any notification hides. It is async void, so it returns to the raiser at
        /// the first await. If the tiers are initialized and not shown, zero-point entries on top
        /// of the stack are dropped. A remaining entry suppresses the tiers for OnActivation
        /// notifications. Otherwise the tiers show, and they hide with animation if still shown
        /// afterwards.
        /// </summary>
        private async void OnNotificationHidden(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings)
        {
            // First notification -> can show
            if (_tiers.CanShow(trigger))
            {
                if (_triggersStack.Count > 0)
                {
                    while (_triggersStack.Count > 0)
                    {
                        // Exact comparison: only triggers whose points are exactly zero are
                        // discarded.
                        if (_triggersStack.Peek().Trigger.CumulatedPoints == 0f)
                        {
                            _triggersStack.Pop();
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                if (_triggersStack.Count > 0 && settings.ScoringType == TriggerScoringType.OnActivation)
                {
                    return;
                }

                await _tiers.Show(bumpLastCompletedTierOnly: _bumpLastCompletedTierOnly);

                // Show can return without displaying when the tier did not change, and a pause or
                // restart may hide the tiers meanwhile, so IsShown is checked again.
                if (_tiers.IsShown)
                {
                    _tiers.Hide(animate: true);
                }
            }
            // Last notification -> hide tiers
            else if (_tiers.IsShining && trigger.CumulatedPoints <= 0)
            {
                // Reached when the tiers cannot show; shining final-tier tiers hide once the
                // hidden notification's trigger has dropped to zero or below.
                _tiers.Hide(animate: true);
            }
        }

        /// <summary>
        /// Replays the most recent stacked trigger that still has points; zero-point entries are
        /// popped and dropped. For example, with A at 0 on top of B at 5, A is discarded, B is
        /// popped and shown, and the stack ends empty.
        /// </summary>
        private void OnNotificationStopped()
        {
            // No triggers left to display
            if (_triggersStack.Count <= 0)
            {
                return;
            }

            while (_triggersStack.Count > 0)
            {
                DriveRatingTriggerData data = _triggersStack.Pop();

                if (data.Trigger.CumulatedPoints == 0f)
                {
                    continue;
                }

                // The replay may push the current main trigger back onto the stack if the main
                // notification is still shown and updated.
                OnTriggerActivated(data.Trigger, data.Settings, data.AlternativeDisplayName);
                return;
            }
        }
        #endregion UI Tiers

        /// <summary>
        /// Side notifications are hidden but stay in the active list; resetShine clears the tiers'
        /// remembered shine so a later resume does not restart it.
        /// </summary>
        private void OnRaceRestarted()
        {
            _mainNotification.Hide(animate: false);

            if (_activeSideNotifications != null)
            {
                foreach (DriveRatingNotificationUI notification in _activeSideNotifications)
                {
                    notification.Hide(animate: false);
                }
            }

            // No need to play hide animation as it will be overridden on race restart
            _tiers.Hide(animate: false, resetShine: true);
        }

        // interface: IPausable
        public void OnGamePaused()
        {
            // Registration happens only after the lists are created, and OnDestroy unregisters
            // before nulling them. Only active side notifications are paused; pooled ones are
            // skipped.
            _mainNotification.OnGamePaused();

            foreach (DriveRatingNotificationUI notification in _activeSideNotifications)
            {
                notification.OnGamePaused();
            }

            // The tiers hide on pause and restart their shine on resume if one was running.
            _tiers.OnGamePaused();
        }

        public void OnGameResumed()
        {
            _mainNotification.OnGameResumed();

            foreach (DriveRatingNotificationUI notification in _activeSideNotifications)
            {
                notification.OnGameResumed();
            }

            _tiers.OnGameResumed();
        }
    }
}
