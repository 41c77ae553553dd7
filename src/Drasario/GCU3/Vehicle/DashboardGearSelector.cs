using Drasario.Vehicle;
using Drasario.GCU3.Sensors;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Writes the selected gear as text: "R" reverse, "N|P" neutral/park, "D" automatic drive,
    /// "M3" a manual gear (the manual prefix, then the gear).
    /// Feed it the gear sensor (0 neutral, negatives reverse), the gear-box type sensor also
    /// picks "D" over the manual prefix.
    /// <summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardGearSelector))]
#endif
    public sealed class DashboardGearSelector : IDashboardSimpleComponent
    {
        private const int MAX_CHARACTERS = 8;

        [SerializeField]
        private TMP_Text _text = null;

        [SerializeField]
        private string _reverseLabel = "R";

        [SerializeField]
        private string _neutralLabel = "N";

        [SerializeField]
        [Tooltip("Shown instead of neutral when the car stands still. Empty keeps neutral.")]
        private string _parkLabel = "P";

        [SerializeField]
        [Tooltip("Below this speed (m/s) a car in neutral is parked.")]
        private float _parkSpeed = 0.3f;

        [SerializeField]
        private string _driveLabel = "D";

        [SerializeField]
        private string _manualPrefix = "M";

        [SerializeField]
        [Tooltip("Gearbox type sensor: automatic shows the drive label, otherwise prefix + gear.")]
        private ScriptableSensorAsset _gearBoxTypeSensorAsset = null;

        private ISensor _gearBoxTypeSensor;

        private readonly char[] _characters = new char[MAX_CHARACTERS];
        private int _shownState = int.MinValue;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            _gearBoxTypeSensor = _gearBoxTypeSensorAsset != null ? director.RetrieveSensor(_gearBoxTypeSensorAsset) : null;
            _shownState = int.MinValue;
        }

        public override void Dispose()
        {
            _gearBoxTypeSensor = null;
            base.Dispose();
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Sensor == null || _text == null)
            {
                return;
            }

            int gear = Mathf.Clamp(Mathf.RoundToInt(Sensor.RetrieveValue()), -1, 9);
            bool isAutomatic = _gearBoxTypeSensor != null && Mathf.RoundToInt(_gearBoxTypeSensor.RetrieveValue()) == (int)GearBoxType.Automatic;
            bool isParked = gear == 0
                && !string.IsNullOrEmpty(_parkLabel)
                && Director.OwnerDynamics != null
                && Mathf.Abs(Director.OwnerDynamics.LongitudinalVelocity) < _parkSpeed;

            int shownState = gear < 0 ? -1 : gear == 0 ? (isParked ? 1 : 0) : isAutomatic ? 2 : 2 + gear;

            if (shownState == _shownState)
            {
                return;
            }

            _shownState = shownState;

            int length = 0;
            switch (shownState)
            {
                case -1: length = Append(_reverseLabel, length); break;
                case 0: length = Append(_neutralLabel, length); break;
                case 1: length = Append(_parkLabel, length); break;
                case 2: length = Append(_driveLabel, length); break;
                default:
                    length = Append(_manualPrefix, length);
                    _characters[length++] = (char)('0' + gear);
                    break;
            }

            _text.SetCharArray(_characters, 0, length);
        }

        private int Append(string label, int length)
        {
            for (int i = Mathf.Min(label.Length, MAX_CHARACTERS - 1 - length), j = 0; j < i; j++)
            {
                _characters[length++] = label[j];
            }

            return length;
        }
    }
}
