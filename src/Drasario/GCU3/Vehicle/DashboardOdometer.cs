using Drasario.GCU3.Formatting;
using Drasario.GCU3.Game.Save;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Shows the distance driven: the total and the trip (since this dashboard
    /// became active), as text or as <see cref="DashboardSegmentText"/> segments displays, with a unit legend following
    /// the player's unit system (km or miles).
    /// The sensor feeds it the distance in meters.
    /// <summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardOdometer))]
#endif
    public sealed class DashboardOdometer : IDashboardSimpleComponent
    {
        private const float METERS_PER_KILOMETER = 1000.0f;
        private const float METERS_PER_MILE = 1609.344f;
        private const int MAX_CHARACTERS = 16;

        [SerializeField]
        private DashboardSegmentText _odometerSegments = null;

        [SerializeField]
        private TMP_Text _odometerText = null;

        [SerializeField]
        [Min(0.0f)]
        [Tooltip("Odometer digits (tenth included when shown) padded with leading zeros (0: none).")]
        private int _odometerDigits = 0;

        [SerializeField]
        [Tooltip("Odometer shown with a tenth (000503.7).")]
        private bool _odometerTenths = false;

        [SerializeField]
        private DashboardSegmentText _tripSegments = null;

        [SerializeField]
        private TMP_Text _tripText = null;

        [SerializeField]
        [Min(0.0f)]
        [Tooltip("Trip digits (decimal included) padded with leading zeros (0: none).")]
        private int _tripDigits = 0;

        [SerializeField]
        [Tooltip("Optional unit legend written with the strings below.")]
        private TMP_Text _unitText = null;

        [SerializeField]
        private string _metricUnit = "km";

        [SerializeField]
        private string _imperialUnit = "miles";

        private readonly char[] _characters = new char[MAX_CHARACTERS];
        private GCU3AccessibilitySaveData _settings;

        private float _tripStart = float.NaN;
        private long _shownOdometer = -1;
        private long _shownTrip = -1;
        private int _shownSystem = -1;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            _settings = DashboardUnitSwitch.FindSettings();
            _tripStart = float.NaN;
            _shownOdometer = -1;
            _shownTrip = -1;
            _shownSystem = -1;
        }

        public override void Dispose()
        {
            _settings = null;
            base.Dispose();
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Sensor == null || Director.OwnerDynamics == null)
            {
                return;
            }

            float meters = Sensor.RetrieveValue();

            if (float.IsNaN(_tripStart))
            {
                _tripStart = meters;
            }

            var system = DashboardUnitSwitch.CurrentSystem(_settings);
            float metersPerUnit = system == GCU3UnitSystem.Metric ? METERS_PER_KILOMETER : METERS_PER_MILE;

            int scale = _odometerTenths ? 1 : 0;
            long odometerValue = (long)(meters * (_odometerTenths ? 10.0 : 1.0) / metersPerUnit);
            long tripValue = (long)(Mathf.Max(meters - _tripStart, 0.0f) * 10.0f / metersPerUnit);
            bool systemChanged = (int)system != _shownSystem;

            if (systemChanged)
            {
                _shownSystem = (int)system;

                if (_unitText != null)
                {
                    _unitText.SetText(system == GCU3UnitSystem.Metric ? _metricUnit : _imperialUnit);
                }
            }

            if (odometerValue != _shownOdometer || systemChanged)
            {
                _shownOdometer = odometerValue;
                Write(odometerValue, scale, _odometerDigits, _odometerSegments, _odometerText);
            }

            if (tripValue != _shownTrip || systemChanged)
            {
                _shownTrip = tripValue;
                Write(tripValue, 1, _tripDigits, _tripSegments, _tripText);
            }
        }

        private void Write(long fixedPoint, int decimals, int minimumDigits, DashboardSegmentText segments, TMP_Text text)
        {
            int length = DashboardSegmentNumber.Format(fixedPoint, decimals, minimumDigits, _characters);

            if (segments != null)
            {
                segments.SetCharacters(_characters, length);
            }

            if (text != null)
            {
                text.SetCharArray(_characters, 0, length);
            }
        }
    }
}
