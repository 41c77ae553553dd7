/*
 * Wraps an OptionSelector whose entries come from a serialized list of localized strings,
 * converted to identifiers and passed with localized display on, and relays the inner selector's
 * change event to its own subscribers.
 */
using Drasario.Core.Localization;
using Drasario.Core.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Drasario.Common.UseVisualElements]
    public sealed class LocalizedOptionSelector : MonoBehaviour
    {
        [SerializeField] private OptionSelector _optionSelector;
        [SerializeField] private List<LocalizedString> _localizedStringsList = new List<LocalizedString>();

        public int CurrentIndex => _optionSelector.CurrentIndex;

        private Action<int, string> _selectionChangedEvent;

        public event Action<int, string> SelectionChanged
        {
            add
            {
                // Removing before adding means a handler subscribed twice is still invoked only
                // once.
                _selectionChangedEvent -= value;
                _selectionChangedEvent += value;
            }
            remove
            {
                _selectionChangedEvent -= value;
            }
        }

        private void OnSelectionChanged(int index, string text)
        {
            _selectionChangedEvent?.Invoke(index, text);
        }

        public void Initialize(in int defaultIndex)
        {
            List<string> localizedTextIdentifiersList = GCU3UIHelper.ComputeLocalizedTextIdentifiersList(_localizedStringsList);
            _optionSelector.Initialize(localizedTextIdentifiersList, defaultIndex, true);
        }

        /// <summary>
        /// Subscribing in Start means changes made on the inner selector before Start are not
        /// relayed.
        /// </summary>
        private void Start()
        {
            _optionSelector.SelectionChanged += OnSelectionChanged;
        }

        private void OnDestroy()
        {
            // Subscribers are released here as well as the subscription to the inner selector, so
            // nothing is invoked through this component after it is destroyed.
            _selectionChangedEvent = null;

            if (_optionSelector != null)
            {
                _optionSelector.SelectionChanged -= OnSelectionChanged;
            }
        }
    }
}
