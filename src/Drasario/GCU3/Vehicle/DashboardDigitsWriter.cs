using Drasario.GCU3.Formatting;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Writes a measured value as digits, it can be the velocity, a gear, an RPM...
    /// Give it a formatter to template the text (forced digits, padding, unit suffix...)
    /// </summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardDigitsWriter))]
#endif
    [Common.UseVisualElements]
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/2696904705/Dynamic+Dashboards#Dashboard-Digits-Writer")]
    public sealed class DashboardDigitsWriter : IDashboardSimpleComponent
    {
        private const int MAX_SHOWN_CHARACTERS = 32;

        [SerializeField]
        private TextMeshProUGUI _textMeshPro = null;

        [Common.OptionalModule]
        [SerializeReference]
        private IFloatFormatter _formatter = null;

        private string _digitsText = string.Empty;
        private float _shownValue = float.NaN;

        private readonly char[] _shownCharacters = new char[MAX_SHOWN_CHARACTERS];
        private int _shownLength = -1;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);

            _shownValue = float.NaN;
            _shownLength = -1;
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            float value = Sensor != null ? Sensor.RetrieveValue() : 0.0f;

            if (value == _shownValue)
            {
                return;
            }

            _shownValue = value;

            if (_formatter != null)
            {
                _formatter.FormatValue(value, ref _digitsText);
            }
            else
            {
                _digitsText = value.ToString("F2");
            }

            if (IsShown(_digitsText))
            {
                return;
            }

            _textMeshPro.SetText(_digitsText);
        }

        private bool IsShown(string text)
        {
            int length = text != null ? text.Length : 0;
            bool areShown = length == _shownLength;

            for (int i = 0; areShown && i < length; i++)
            {
                areShown = _shownCharacters[i] == text[i];
            }

            if (!areShown)
            {
                _shownLength = length <= MAX_SHOWN_CHARACTERS ? length : -1;

                for (int i = 0; i < length && i < MAX_SHOWN_CHARACTERS; i++)
                {
                    _shownCharacters[i] = text[i];
                }
            }

            return areShown;
        }
    }
}
