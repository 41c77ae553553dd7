using Drasario.Common;
using Drasario.GCU3.Game.DriveRating;
using FMODUnity;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;

namespace Drasario.GCU3.UI.DriveRating
{
    /// <summary>
    /// <para>In-Game, during a race's lifetime, this UI component is responsible for displaying a notification i.e. a trigger with its point(s) for the player.</para>
    /// <para>If multiple triggers are completed for a frame or shortly after another notification has been displayed,
    /// they will be cumulated together into the same notification.</para>
    /// <para>Finally, after some time and program, the notification will be hidden.</para>
    /// </summary>
    public sealed class DriveRatingNotificationUI : MonoBehaviour, IDeletable, IPausable
    {
        private const char MULTIPLIER_CHAR = '×'; // https://unicode-explorer.com/c/00D7

        /// <summary>
        /// The number of frame(s) between notification's points updates.<br/>
        /// A positive value controls by how many frame(s) the notification text field will be updated.
        /// </summary>
        [SerializeField]
        private int _frameCountBetweenUpdates = 10;

        [SerializeField]
        private TextMeshProUGUI _nameText;

        [SerializeField]
        [Header("Positive")]
        private Color _positiveTextColor = Color.white;

        [SerializeField]
        private TextMeshProUGUI _pointsText;

        [SerializeField]
        [Header("Negative")]
        private Color _negativeTextColor = Color.white;

        [SerializeField]
        private PlayableDirector _director;

        [SerializeField]
        private StudioEventEmitter _positiveValidationSound;

        [SerializeField]
        private StudioEventEmitter _positiveLoopSound;

        [SerializeField]
        private StudioEventEmitter _negativeValidationSound;

        [SerializeField]
        private StudioEventEmitter _negativeLoopSound;

        [SerializeField]
        [Space]
        private UnityEvent _onShowEvent;

        [SerializeField]
        private UnityEvent _onUpdateEvent;

        [SerializeField]
        private UnityEvent _onHideEvent;

        private IDriveRatingTrigger _trigger;
        private IDriveRatingTriggerSettings _settings;
        private float _duration = -1f;
        private bool _isShown;
        private bool _update;
        private int _currentFrameCount;
        private Action<IDriveRatingTrigger, IDriveRatingTriggerSettings> _notificationHiddenEvent;
        private Action _notificationStoppedEvent;

        public IDriveRatingTrigger Trigger => _trigger;
        public IDriveRatingTriggerSettings Settings => _settings;
        public bool IsShown => _isShown;
        public bool IsShownAndUpdated => _isShown && _update;
        public string Name => _nameText.text;

        /// <summary>
        /// Removing before adding keeps each handler subscribed at most once, however often it is
        /// added.
        /// </summary>
        public event Action<IDriveRatingTrigger, IDriveRatingTriggerSettings> NotificationHidden
        {
            add
            {
                _notificationHiddenEvent -= value;
                _notificationHiddenEvent += value;
            }
            remove => _notificationHiddenEvent -= value;
        }

        public event Action NotificationStopped
        {
            add
            {
                _notificationStoppedEvent -= value;
                _notificationStoppedEvent += value;
            }
            remove => _notificationStoppedEvent -= value;
        }

        /// <inheritdoc cref="IDeletable.Delete"/>
        public void Delete()
        {
            // Callers of NotificationStopped stay subscribed; only the hidden event is cleared.
            _trigger = null;
            _settings = null;
            _director.stopped -= OnShowAnimationStopped;
            _director.stopped -= OnHideAnimationStopped;
            _notificationHiddenEvent = null;
        }

        /// <summary>
        /// Initializes this notification with the defined name & points.
        /// </summary>
        /// <param name="trigger">Cumulative drive rating trigger.</param>
        /// <param name="settings">Cumulative drive rating trigger's settings.</param>
        /// <param name="triggerName">The name of the drive rating trigger to be displayed.</param>
        /// <param name="points">The points of the drive rating trigger to be displayed.</param>
        public void Initialize(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings, string triggerName, int points)
        {
            _trigger = trigger;
            _settings = settings;
            _nameText.text = triggerName;

            // Cumulated triggers show the rounded mean per trigger and the count; example: 250
            // points over 3 triggers shows "83 ×3".
            if (_trigger.CumulatedTriggerCount > 1)
            {
                var mean = Mathf.RoundToInt(_trigger.CumulatedPoints / _trigger.CumulatedTriggerCount);
                _pointsText.text = $"{mean} {MULTIPLIER_CHAR}{_trigger.CumulatedTriggerCount}";
            }
            else
            {
                _pointsText.text = $"{points}";
            }

            // Colour comes from the given points, while the show sound below uses the cumulated
            // points, and zero counts as positive here but negative there.
            _nameText.color = points >= 0 ? _positiveTextColor : _negativeTextColor;
            _pointsText.color = points >= 0 ? _positiveTextColor : _negativeTextColor;

            _currentFrameCount = 0;
            _update = false;

            // All sounds stop so a reused notification does not carry audio from its previous
            // trigger.
            _positiveValidationSound?.Stop();
            _positiveLoopSound?.Stop();
            _negativeValidationSound?.Stop();
            _negativeLoopSound?.Stop();
        }

        /// <summary>
        /// Shows this notification.
        /// </summary>
        /// <param name="animate">If <see langword="true"/>, play the show animation. Otherwise, manually show the UI's root <see cref="GameObject"/> without animating.</param>
        /// <param name="duration">Duration of the show animation. If set to <see langword="0"/> it will never hide.</param>
        /// <param name="update">If <see langword="true"/>, play the update animation.</param>
        public void Show(bool animate = true, float duration = -1f, bool update = false)
        {
            // Show is reused by the show-animation end handler with animate false, which
            // re-applies the duration and update flag without replaying anything.
            gameObject.SetActive(true);
            _isShown = true;

            // A pending hide is cancelled so an in-progress hide cannot deactivate the newly shown
            // notification.
            _director.stopped -= OnHideAnimationStopped;
            _director.Stop();
            if (animate)
            {
                // Zero cumulated points counts as negative for the sound.
                if (_trigger.CumulatedPoints > 0)
                {
                    _positiveValidationSound?.Play();
                }
                else
                {
                    _negativeValidationSound?.Play();
                }

                _director.stopped += OnShowAnimationStopped;
                _onShowEvent?.Invoke();
            }

            // Only a positive duration counts down in LateUpdate; zero or negative keeps the
            // notification until hidden.
            _duration = duration;
            _update = update;
        }

        /// <summary>
        /// Hides this notification.
        /// </summary>
        /// <param name="animate">If <see langword="true"/>, play the hide animation. Otherwise, manually hide the UI's root <see cref="GameObject"/> without animating.</param>
        public void Hide(bool animate = true)
        {
            // Update state is torn down first so the loop sounds and update handler do not outlive
            // the notification.
            if (_update)
            {
                _positiveLoopSound?.Stop();
                _negativeLoopSound?.Stop();
                _director.Stop();
                _director.stopped -= OnUpdateAnimationStopped;
                _update = false;
            }

            if (animate)
            {
                // The animated path leaves _isShown true until the hide animation stops;
                // Hide(false) then finishes the reset.
                _duration = -1f;
                _director.stopped += OnHideAnimationStopped;
                _onHideEvent?.Invoke();
                // Raised when the hide starts, before the animation ends; NotificationStopped is
                // raised once it has ended.
                _notificationHiddenEvent?.Invoke(_trigger, _settings);
            }
            else
            {
                _isShown = false;
                _director.stopped -= OnShowAnimationStopped;
                _director.Stop();
                _trigger = null;
                _settings = null;
                _currentFrameCount = 0;
                _duration = -1f;
                gameObject.SetActive(false);
            }

            // Undoes the scaling applied by the points updates in LateUpdate.
            _pointsText.rectTransform.localScale = Vector3.one;
        }

        /// <inheritdoc cref="IPausable.OnGamePaused"/>
        public void OnGamePaused() => Hide(false);

        /// <inheritdoc cref="IPausable.OnGameResumed"/>
        public void OnGameResumed() { }

        private void LateUpdate()
        {
            if (!_isShown)
            {
                return;
            }

            // The countdown runs on scaled time, so it stops while the time scale is zero.
            if (_duration > 0f)
            {
                _duration -= Time.deltaTime;

                if (_duration <= 0f)
                {
                    _duration = -1f;
                    Hide();
                }
            }

            if (_update)
            {
                _currentFrameCount++;

                // The text and scale refresh every _frameCountBetweenUpdates frames, not every
                // frame; a value of 1 or less refreshes each frame.
                if (_currentFrameCount >= _frameCountBetweenUpdates)
                {
                    _currentFrameCount = 0;
                    _pointsText.text = $"{Mathf.RoundToInt(_trigger.CumulatedPoints)}";
                    
                    var scale = _settings.TextScalingCurve.Evaluate(_trigger.CumulatedPoints);
                    _pointsText.rectTransform.localScale = new Vector3(scale, scale, scale);
                }
            }
        }

        private void OnShowAnimationStopped(PlayableDirector director)
        {
            // Ignores stop events from any other director.
            if (_director != director)
            {
                return;
            }

            _director.stopped -= OnShowAnimationStopped;
            if (_update)
            {
                _director.stopped += OnUpdateAnimationStopped;
                _onUpdateEvent?.Invoke();
            }
            // Re-applies the stored state without animation now that the show timeline is done.
            Show(false, _duration, _update);
        }

        private void OnUpdateAnimationStopped(PlayableDirector director)
        {
            if (_director != director)
            {
                return;
            }

            _onUpdateEvent?.Invoke();
        }

        private void OnHideAnimationStopped(PlayableDirector director)
        {
            if (_director != director)
            {
                return;
            }

            _director.stopped -= OnHideAnimationStopped;
            Hide(false);
            _notificationStoppedEvent?.Invoke();
        }
    }
}
