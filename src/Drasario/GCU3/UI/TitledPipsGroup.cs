/*
 * Pairs a localized title with a PipsGroup and mirrors the group's UIEnabled state onto this
 * object's active state through the UIEnableChanged event, which is subscribed in Awake and
 * removed in OnDestroy.
 */
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class TitledPipsGroup : MonoBehaviour
    {
        [SerializeField]
        private LocalizedTextMeshPro _titleLocalizedText;
        [SerializeField]
        private PipsGroup _pipsGroup;

        public PipsGroup PipsGroup => _pipsGroup;

        private void OnPipsGroupUIEnableChanged(PipsGroup PipsGroup, bool uiEnabled)
        {
            EnableUI(uiEnabled);
        }

        public void SetTitleLocalizationKey(in string localizationKey)
        {
            _titleLocalizedText.SetUniqueId(localizationKey);
        }

        private void EnableUI(bool uiEnabled)
        {
            // Toggles only on an actual change, skipping redundant SetActive calls.
            if (gameObject.activeSelf != uiEnabled)
            {
                gameObject.SetActive(uiEnabled);
            }
        }

        #region UnityEvents

        private void Awake()
        {
            _pipsGroup.UIEnableChanged += OnPipsGroupUIEnableChanged;

            // Awake applies the current state only when it is disabled; an enabled group leaves
            // the object as it is.
            if (!_pipsGroup.UIEnabled)
            {
                EnableUI(false);
            }
        }

        private void OnDestroy()
        {
            if (_pipsGroup != null)
            {
                _pipsGroup.UIEnableChanged -= OnPipsGroupUIEnableChanged;
            }
        }

        #endregion
    }
}
