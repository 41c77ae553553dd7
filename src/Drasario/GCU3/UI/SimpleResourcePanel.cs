/*
 * Shows one currency's amount, keeping a base value and a multiplied value. Initialize shows the
 * base amount and stores the multiplier data. MultiplyResources plays the panel's timeline.
 * UpdateValuesToMultiplied writes the multiplier labels and switches the amount to the multiplied
 * value.
 */
using Drasario.Core;
using Drasario.GCU3.Game;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.UI
{
    [Drasario.Common.UseVisualElements]
    public sealed class SimpleResourcePanel : MonoBehaviour
    {
        [SerializeField, UniqueIdLinker(typeof(CurrencyType))] private UniqueId _currencyTypeId;
        [SerializeField] private PlayableDirector _director;
        [SerializeField] private TextIncrementableValue _value;

        [SerializeField] private TextMeshProUGUI _multiplier;
        [SerializeField] private TextMeshProUGUI _multiplierEcho;

        /// <summary>
        /// Defaults to 1.5 until Initialize replaces it.
        /// </summary>
        private float _multiplierValue = 1.5f;
        private int _multipliedValue;

        public UniqueId CurrencyTypeId => _currencyTypeId;

        public void Initialize(int baseValue, int multipliedValue, float multiplierValue, bool animate)
        {
            // Preventers are keyed by this panel, so an animated call removes any block added by
            // an earlier non-animated call.
            if (animate)
            {
                _value.RemoveUpdatePreventer(this); // Just in case
            }
            else
            {
                _value.AddUpdatePreventer(this);
            }

            _value.SetValue(baseValue);

            _multiplierValue = multiplierValue;
            _multipliedValue = multipliedValue;
        }

        public void MultiplyResources()
        {
            // Without a director nothing plays, and the multiplied value is only shown if
            // UpdateValuesToMultiplied is called.
            if (_director != null)
            {
                _director.Play();
            }
        }

        public void UpdateValuesToMultiplied()
        {
            // Interpolation uses the current culture, so 1.5 prints as "x1.5" or "x1,5".
            _multiplier.text = $"x{_multiplierValue}";
            _multiplierEcho.text = $"x{_multiplierValue}";

            _value.SetValue(_multipliedValue);
        }

        public void HideMultiplier()
        {
            // Only the label objects are hidden; this method does not reactivate them.
            _multiplier.gameObject.SetActive(false);
            _multiplierEcho.gameObject.SetActive(false);
        }
    }
}
