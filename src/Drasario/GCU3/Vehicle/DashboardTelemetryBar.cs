/*
 * Each update reads the sensor once, raises the session peak and decides the red zone, then
 * updates the bar, the flashing highlight and the text in that order. The bar position comes from
 * ScaleRatio, which uses either a curve or a linear map between the bar minimum and maximum, and
 * Quantize rounds it into 512 steps. The peak marker uses the same mapping and shows only while it
 * sits clearly beyond the fill. Text goes through DashboardTelemetryText, whose display key lets
 * the rewrite be skipped when the printed result would not change.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// A telemetry reading: the printed value, the peak of the session and a fill bar spanning the value between a minimum and a maximum.
    /// The fill is quantized to fixed steps, a flashing highlight and an optional bar colour mark the red zone.
    ///
    /// Text printing is limited to a refresh period and only rewritten when the displayed value changes.
    /// </summary>
    public sealed class DashboardTelemetryBar : IDashboardSimpleComponent
    {
        private const float TEXT_REFRESH_INTERVAL = 0.1f;
        private const float RED_ZONE_FLASH_PERIOD = 0.5f;
        private const float PEAK_VISIBLE_GAP = 0.01f;
        private const float BAR_STEPS = 512f;

        [SerializeField] private DashboardTelemetryText.Format _format = DashboardTelemetryText.Format.Percent;
        [SerializeField] private TextMeshProUGUI _valueText;
        [SerializeField, Tooltip("Below this value the display prints dashes, like a cold sensor.")]
        private float _noReadingBelow = float.NegativeInfinity;

        [SerializeField] private Image _bar;
        [SerializeField] private RectTransform _peakMarker;
        [SerializeField] private float _barMaximum = 100f;
        [SerializeField, Range(0f, 1f), Tooltip("Fill amount at the maximum value (a radial sweep only covers part of the circle).")]
        private float _fillRange = 1f;
        [SerializeField, Tooltip("Optional value -> bar ratio (0-1) for non-linear printed scales. Empty = linear between minimum and maximum.")]
        private AnimationCurve _scaleCurve = new AnimationCurve();
        [SerializeField]
        private float _barMinimum;

        [SerializeField] private float _redZone = float.PositiveInfinity;
        [SerializeField]
        private Graphic _redZoneHighlight;
        [SerializeField, Tooltip("Bar colour in the red zone. Alpha 0 keeps the bar colour.")]
        private Color _redZoneBarColor = Color.clear;

        private float _peak = float.NegativeInfinity;
        private float _textTimer;
        /// <summary>
        /// NaN never compares equal, so the first text refresh always writes.
        /// </summary>
        private float _displayedTextKey = float.NaN;
        private Color _barColor = Color.white;
        private bool _isInRedZone;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            _peak = float.NegativeInfinity;
            _textTimer = 0f;
            _displayedTextKey = float.NaN;
            _isInRedZone = false;
            if (_bar != null)
            {
                // Stores the bar's own colour, restored when the value leaves the red zone.
                _barColor = _bar.color;
            }
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Sensor == null)
            {
                return;
            }

            float value = Sensor.RetrieveValue();

            _peak = Mathf.Max(_peak, value);
            _isInRedZone = value >= _redZone;

            UpdateBar(value);
            UpdateRedZoneHighlight();
            UpdateText(value, deltaTime);
        }

        private void UpdateBar(float value)
        {
            // Below the no reading threshold the bar empties, matching the dashes printed in the
            // text.
            float fill = value < _noReadingBelow ? 0f : Quantize(ScaleRatio(value));

            if (_bar != null)
            {
                SetBarFill(fill * _fillRange);

                // The colour is only managed when a red zone colour is set; otherwise the bar
                // keeps whatever colour it has.
                if (_redZoneBarColor.a > 0f)
                {
                    Color segmentColor = _isInRedZone ? _redZoneBarColor : _barColor;

                    if (_bar.color != segmentColor)
                    {
                        _bar.color = segmentColor;
                    }
                }
            }

            if (_peakMarker == null)
            {
                return;
            }

            float peakPosition = Quantize(ScaleRatio(_peak));

            // The 0.01 gap hides the marker while it sits on or just past the fill edge, such as
            // while the value is at its peak.
            bool peakVisible = peakPosition > fill + PEAK_VISIBLE_GAP;

            if (_peakMarker.gameObject.activeSelf != peakVisible)
            {
                _peakMarker.gameObject.SetActive(peakVisible);
            }

            // Anchors are only written when the position changed. Both anchors get the same x, so
            // the marker stays at one point along the bar.
            if (peakVisible && peakPosition != _peakMarker.anchorMin.x)
            {
                _peakMarker.anchorMin = new Vector2(peakPosition, _peakMarker.anchorMin.y);
                _peakMarker.anchorMax = new Vector2(peakPosition, _peakMarker.anchorMax.y);
            }
        }

        private void UpdateRedZoneHighlight()
        {
            if (_redZoneHighlight == null)
            {
                return;
            }

            // Unscaled time keeps the flash running while game time is paused or slowed; the
            // highlight is on for the first 0.25 s of every 0.5 s.
            bool flash = Mathf.Repeat(Time.unscaledTime, RED_ZONE_FLASH_PERIOD) < RED_ZONE_FLASH_PERIOD * 0.5f;
            bool show = _isInRedZone && flash;

            if (_redZoneHighlight.enabled != show)
            {
                _redZoneHighlight.enabled = show;
            }
        }

        private void UpdateText(float value, float deltaTime)
        {
            _textTimer -= deltaTime;

            // The timer is only reset when a refresh happens, so text prints at most once every
            // 0.1 s. It starts at 0, so the first update prints.
            if (_textTimer > 0f || _valueText == null)
            {
                return;
            }

            _textTimer = TEXT_REFRESH_INTERVAL;

            float textKey = DashboardTelemetryText.DisplayKey(_format, value, _noReadingBelow);

            // Equal keys mean identical text, so SetText is skipped.
            if (textKey == _displayedTextKey)
            {
                return;
            }

            _displayedTextKey = textKey;
            DashboardTelemetryText.Write(_valueText, _format, value, _noReadingBelow);
        }

        // a filled image takes the fill amount, any other image stretches its right anchor.
        private void SetBarFill(float fill)
        {
            if (_bar.type == Image.Type.Filled)
            {
                _bar.fillAmount = fill;
                return;
            }

            RectTransform rectTransform = _bar.rectTransform;
            if (rectTransform.anchorMax.x != fill)
            {
                rectTransform.anchorMax = new Vector2(fill, rectTransform.anchorMax.y);
            }
        }

        private float ScaleRatio(float value)
        {
            // A curve counts only when it has at least two keys, and its output is clamped to 0-1.
            // InverseLerp clamps too, so values outside the bar range pin the bar at one end.
            return _scaleCurve.length > 1
                ? Mathf.Clamp01(_scaleCurve.Evaluate(value))
                : Mathf.InverseLerp(_barMinimum, _barMaximum, value);
        }

        /// <summary>
        /// Rounds the ratio to a fixed number of steps so the bar moves by discrete increments.
        /// </summary>
        private static float Quantize(float ratio)
        {
            // Example: a ratio of 0.3 gives round(153.6) = 154, and 154/512 = 0.30078.
            return Mathf.Round(ratio * BAR_STEPS) / BAR_STEPS;
        }
    }
}
