/*
 * Sets its assigned label once, at Start, to the localized name of the current unit system's
 * default speed unit; the label is not refreshed later unless UpdateUnitText is called again.
 */
using UnityEngine;
using TMPro;

namespace Drasario.Core.UI
{
    public class SpeedUnitWidget : MonoBehaviour
    {
        [SerializeField]
        private TMPro.TextMeshProUGUI _text;

        protected virtual void Start()
        {
            UpdateUnitText();
        }

        protected virtual void OnDestroy()
        {
        }

        protected void UpdateUnitText()
        {
            _text.text = Localization.LocalizationTools.GetSpeedUnit(SystemOfUnits.CurrentSystem.DefaultSpeedUnit);
        }
    }
}
