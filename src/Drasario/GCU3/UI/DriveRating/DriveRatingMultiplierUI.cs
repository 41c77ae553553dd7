/*
 * Drives a racer's drive-rating gauge each frame from the vehicle's rating module. A smoothed
 * points value fills either a positive or a negative image and tints it from a gradient. The same
 * value rotates a set of transforms across the points range, and the multiplier is written as
 * text. Initialize must run first: it subscribes to race restarts and caches the module and its
 * points range, or it deactivates the object when the vehicle has no rating module or the module
 * has no triggers. LateUpdate does nothing until a module is cached, OnRaceRestarted resets the
 * fills and rotations, and OnDestroy unsubscribes.
 */
using Drasario.GCU3.Game.DriveRating;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI.DriveRating
{
    /// <summary>
    /// In-Game, during a race's lifetime, this UI component is responsible for displaying the drive rating multiplier(s).
    /// </summary>
    public sealed class DriveRatingMultiplierUI : MonoBehaviour, IRacerViewComponent
    {
        /// <summary>
        /// Prefix, format and suffix are joined around the multiplier, and the format is passed to
        /// float.ToString, so a multiplier of 2 with the defaults shows "x2.0".
        /// </summary>
        [SerializeField]
        private string _prefix = "x";

        [SerializeField]
        private string _format = "0.0";

        [SerializeField]
        private string _suffix = string.Empty;

        [SerializeField]
        [Header("Multiplier")]
        private TextMeshProUGUI _multiplierText;

        [SerializeField]
        [Header("Positive")]
        private Image _positiveFillImage;

        /// <summary>
        /// Fill amount reached when the smoothed points hit the top of the range, so the default
        /// 0.1625 fills at most 16.25% of the image.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        private float _positiveMaxFill = 0.1625f;

        [SerializeField]
        private Gradient _positiveColorGradient;

        [SerializeField]
        [Header("Negative")]
        private Image _negativeFillImage;

        [SerializeField]
        [Range(0f, 1f)]
        private float _negativeMaxFill = 0.1625f;

        [SerializeField]
        private Gradient _negativeColorGradient;

        /// <summary>
        /// Z angles used at the bottom and at the top of the points range; with the defaults 58 and
        /// -58, the middle of the range gives 0.
        /// </summary>
        [SerializeField]
        [Header("Rotating")]
        [Range(0, 359)]
        private float _minRotationAngle = 58f;

        [SerializeField]
        [Range(-359, 0)]
        private float _maxRotationAngle = -58f;

        [SerializeField]
        private List<RectTransform> _rotatingTransforms;

        [SerializeField]
        [Header("Smooth")]
        private float _smoothTime = 0.5f;

        /// <summary>
        /// Cached by Initialize only when the vehicle has a race module, and unsubscribed in
        /// OnDestroy.
        /// </summary>
        private IVehicleActorRaceModule _raceModule;
        private DriveRatingActorModule _ratingModule;
        /// <summary>
        /// _currentPoints is the displayed, smoothed value and _velocity is the SmoothDamp state
        /// carried between frames.
        /// </summary>
        private float _currentPoints;
        private float _velocity;
        /// <summary>
        /// x is the lowest and y the highest drive rating points; both stay zero until Initialize
        /// finds a rating module.
        /// </summary>
        private Vector2 _maxPointsRange = Vector2.zero;

        private void OnDestroy()
        {
            if (_raceModule != null)
            {
                _raceModule.RaceRestartedEvent -= OnRaceRestarted;
                _raceModule = null;
            }

            _ratingModule = null;
        }

        /// <inheritdoc cref="IRacerViewComponent.Initialize(RacerView)"/>
        public void Initialize(RacerView racerView)
        {
            var vehicleActor = racerView.Racer.VehicleActor;

            if (vehicleActor.RaceModule != null)
            {
                _raceModule = vehicleActor.RaceModule;
                _raceModule.RaceRestartedEvent += OnRaceRestarted;
            }

            // Without a rating module, or with one that has no triggers, the whole gauge is hidden
            // and never updates.
            if (!vehicleActor.TryGetFirstModule(out _ratingModule)
                || !_ratingModule.HasTriggers)
            {
                gameObject.SetActive(false);
                return;
            }

            _maxPointsRange = _ratingModule.DriveRatingPointsRange;

            // Both bars start empty and take the color at the start of their gradient.
            _positiveFillImage.fillAmount = 0.0f;
            _positiveFillImage.color = _positiveColorGradient.Evaluate(0.0f);

            _negativeFillImage.fillAmount = 0.0f;
            _negativeFillImage.color = _negativeColorGradient.Evaluate(0.0f);
        }

        private void LateUpdate()
        {
            if (_ratingModule == null)
            {
                return;
            }

            var targetPoints = _ratingModule.DriveRatingPoints;
            _currentPoints = Mathf.SmoothDamp(_currentPoints, targetPoints, ref _velocity, _smoothTime);
            // The text uses the raw target points while the bars use the smoothed value, so the
            // text changes at once and the bars ease towards it.
            var multiplier = _ratingModule.ComputeMultiplier(targetPoints);

            // The side is chosen by the sign of the raw target, and the other bar is cleared at
            // once; while the smoothed value is still positive after a drop below zero, 1 -
            // InverseLerp(x, 0, positive) is 0, so the negative bar stays empty until the smoothed
            // value crosses zero.
            if (targetPoints >= 0f)
            {
                if (_negativeFillImage.fillAmount > 0f)
                {
                    _negativeFillImage.fillAmount = 0f;
                    _negativeFillImage.color = _negativeColorGradient.Evaluate(0f);
                }

                // With a range top of 100 and smoothed points of 50, this gives 0.5 and a fill of
                // 0.08125 with the default maximum.
                var evaluateLerp = Mathf.InverseLerp(0f, _maxPointsRange.y, _currentPoints);
                var fill = evaluateLerp * _positiveMaxFill;
                var color = _positiveColorGradient.Evaluate(evaluateLerp);
                _positiveFillImage.fillAmount = fill;
                _positiveFillImage.color = color;
            }
            else
            {
                if (_positiveFillImage.fillAmount > 0f)
                {
                    _positiveFillImage.fillAmount = 0f;
                    _positiveFillImage.color = _positiveColorGradient.Evaluate(0f);
                }

                // With a range bottom of -100 and smoothed points of -25, InverseLerp gives 0.75,
                // so the bar shows 0.25 of its maximum.
                var evaluateLerp = 1f - Mathf.InverseLerp(_maxPointsRange.x, 0f, _currentPoints);
                var fill = evaluateLerp * _negativeMaxFill;
                var color = _negativeColorGradient.Evaluate(evaluateLerp);
                _negativeFillImage.fillAmount = fill;
                _negativeFillImage.color = color;
            }

            if (_rotatingTransforms != null)
            {
                // With a range of (-100, 100), smoothed points of 0 give 0.5 and angle 0, and -100
                // gives the full 58.
                var lerp = Mathf.InverseLerp(_maxPointsRange.x, _maxPointsRange.y, _currentPoints);
                var angle = Mathf.Lerp(_minRotationAngle, _maxRotationAngle, lerp);
                var rotation = Quaternion.Euler(0f, 0f, angle);

                foreach (var rt in _rotatingTransforms)
                {
                    rt.localRotation = rotation;
                }
            }

            if (_multiplierText != null)
            {
                _multiplierText.text = _prefix + multiplier.ToString(_format) + _suffix;
            }
        }

        /// <summary>
        /// Fills and rotations are reset, but _currentPoints and _velocity are not, so the next
        /// LateUpdate resumes smoothing from their previous values.
        /// </summary>
        private void OnRaceRestarted()
        {
            _positiveFillImage.fillAmount = 0f;
            _positiveFillImage.color = _positiveColorGradient.Evaluate(0f);

            _negativeFillImage.fillAmount = 0f;
            _negativeFillImage.color = _negativeColorGradient.Evaluate(0f);

            if (_rotatingTransforms != null)
            {
                foreach (var rt in _rotatingTransforms)
                {
                    rt.localRotation = Quaternion.identity;
                }
            }

            // Unlike LateUpdate, this assumes the text is set.
            if (_ratingModule != null)
            {
                // Reads the module's DriveRatingMultiplier property instead of computing it from
                // the current points.
                _multiplierText.text = _prefix + _ratingModule.DriveRatingMultiplier.ToString(_format) + _suffix;
            }
        }
    }
}
