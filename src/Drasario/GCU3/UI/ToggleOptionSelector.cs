/*
 * Presents a boolean as a two-entry OptionSelector with localized on and off labels. Index 0 maps
 * to _firstIndexValue and index 1 to its opposite, and index changes from the selector are
 * converted and raised through valueChanged. The subscription to the selector is made in Start, so
 * changes made before Start are not forwarded.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	[UseVisualElements]
	public sealed class ToggleOptionSelector : MonoBehaviour
	{
		[SerializeField]
		private OptionSelector _optionSelector;

		/// <summary>
		/// The boolean that index 0 stands for, while index 1 stands for its opposite.
		/// </summary>
		[SerializeField]
		private bool _firstIndexValue;

		[SerializeField]
		private LocalizedString _onLocalizedString = new();
		[SerializeField]
		private LocalizedString _offLocalizedString = new();

		private Action<bool> _valueChangedEvent;
		public event Action<bool> valueChanged
		{
			add
			{
				_valueChangedEvent -= value;
				_valueChangedEvent += value;
			}
			remove => _valueChangedEvent -= value;
		}

		public bool CurrentValue
		{
			get
			{
				int currentIndex = _optionSelector.CurrentIndex;
				return IndexToValue(in currentIndex);
			}
		}

		private void OnSelectionChanged(int index, string text)
		{
			bool value = IndexToValue(in index);
			_valueChangedEvent?.Invoke(value);
		}

		/// <summary>
		/// The labels are listed on first and off second. The starting index comes from
		/// ValueToIndex: with _firstIndexValue true, a default of false selects index 1.
		/// </summary>
		public void Initialize(in bool defaultValue)
		{
			IReadOnlyList<string> stringsList = GCU3UIHelper.ComputeLocalizedTextsList(new List<LocalizedString>
			{
				_onLocalizedString,
				_offLocalizedString
			});

			int index = ValueToIndex(in defaultValue);
			_optionSelector.Initialize(in stringsList, in index);
		}

		/// <summary>
		/// Any index other than 0, including a negative one, maps to the opposite of
		/// _firstIndexValue.
		/// </summary>
		private bool IndexToValue(in int index)
		{
			if (index == 0)
			{
				return _firstIndexValue;
			}
			return !_firstIndexValue;
		}

		private int ValueToIndex(in bool value)
		{
			if (value == _firstIndexValue)
			{
				return 0;
			}
			return 1;
		}

		private void Start()
		{
			_optionSelector.SelectionChanged += OnSelectionChanged;
		}

		private void OnDestroy()
		{
			_valueChangedEvent = null;
			if (_optionSelector != null)
			{
				_optionSelector.SelectionChanged -= OnSelectionChanged;
			}
		}
	}
}
