/*
 * Fills an anchor with one LanguageSelectorButton per language that LanguageManager reports as
 * available. If the manager is not initialized when Start runs, creation waits for its
 * initialization event.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class LanguageSelector : MonoBehaviour
    {
        [SerializeField]
        private LanguageSelectorButton _buttonPrefab;
        [SerializeField]
        private Transform _anchor;

        private List<LanguageSelectorButton> _buttons = new List<LanguageSelectorButton>();

        protected void Start()
        {
            if (LanguageManager.Instance.IsInitialized)
            {
                CreateButtons();
            }
            else
            {
                LanguageManager.ManagerInitializedEvent += OnManagerInitialized;
            }
        }

        private void OnManagerInitialized()
        {
            // The handler removes itself before building, so initialization produces one set of
            // buttons.
            LanguageManager.ManagerInitializedEvent -= OnManagerInitialized;
            CreateButtons();
        }

        private void CreateButtons()
        {
            foreach (var language in LanguageManager.Instance.AvailableLanguages)
            {
                var button = Instantiate(_buttonPrefab);
                button.Init(language);
                // Passing false keeps the prefab's local position and scale relative to the anchor
                // rather than preserving its world placement.
                button.transform.SetParent(_anchor, false);
                _buttons.Add(button);
            }
        }
    }
}
