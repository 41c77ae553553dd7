/*
 * Maps an OptionSelector's string entries to a typed list of values. Initialize copies the values,
 * shows each through ToString or the formatting function, and selects the default; the selector's
 * index changes are turned back into (index, value) pairs for SelectionChanged subscribers.
 * TryForceValue and TryGetCurrentValue convert between values and indices the same way, and Delete
 * unsubscribes and releases the list.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.GCU3.UI
{
	// Handle OptionSelector.
	// Better than OptionSelector because it manages strongly typed values to the Strings from OptionSelector.
	public sealed class OptionSelectorHandler<T_Value> : IDeletable
	{
		private OptionSelector _optionSelector;
		private List<T_Value> _valuesList;

		// Provides the selected index and the selected value.
		// 'value' will always be a valid value.
		private Action<int, T_Value> _selectionChangedEvent;
		public event Action<int, T_Value> SelectionChanged
		{
			add
			{
				_selectionChangedEvent -= value;
				_selectionChangedEvent += value;
			}
			remove => _selectionChangedEvent -= value;
		}

		public OptionSelectorHandler()
		{
		}

		public OptionSelectorHandler(in OptionSelector optionSelector, in IReadOnlyList<T_Value> valuesList, in T_Value defaultValue, Func<T_Value, string> formatingFunction = null)
		{
			Initialize(in optionSelector, in valuesList, in defaultValue, formatingFunction);
		}

		private void OnSelectionChanged(int index, string text)
		{
			// Out-of-range indices are dropped, so subscribers only ever get a value taken from
			// the list.
			if (_valuesList == null || index < 0 || index >= _valuesList.Count)
			{
				return;
			}
			_selectionChangedEvent?.Invoke(index, _valuesList[index]);
		}

		public void Initialize(in OptionSelector optionSelector, in IReadOnlyList<T_Value> valuesList, in T_Value defaultValue, Func<T_Value, string> formatingFunction = null)
		{
			_optionSelector = optionSelector;
			if (_optionSelector != null)
			{
				_optionSelector.SelectionChanged += OnSelectionChanged;
			}
			// The values are copied, so later changes to the caller's list do not alter the
			// mapping.
			_valuesList = new List<T_Value>();
			_valuesList.AddRange(valuesList);
			// A default that is not found falls back to the first entry. Example: values [10, 20,
			// 30] with default 25 gives -1, so index 0 is selected and "10" is shown.
			int index = TryFindValueIndex(in valuesList, in defaultValue);
			if (index < 0)
			{
				index = 0;
			}

			IReadOnlyList<string> stringsList = ComputeStringList(in valuesList, formatingFunction);
			_optionSelector.Initialize(in stringsList, in index);
		}

		/// <summary>
		/// Returns false when the value is not in the list, and otherwise returns the selector's
		/// own result for that index.
		/// </summary>
		public bool TryForceValue(T_Value newValue)
		{
			IReadOnlyList<T_Value> valuesList = _valuesList;
			int index = TryFindValueIndex(in valuesList, in newValue);
			if (index < 0)
			{
				return false;
			}
			return _optionSelector.TryForceIndex(index);
		}

		public void Delete()
		{
			if (_optionSelector != null)
			{
				_optionSelector.SelectionChanged -= OnSelectionChanged;
				_optionSelector = null;
			}
			_valuesList?.Clear();
			_valuesList = null;
			_selectionChangedEvent = null;
		}

		/// <summary>
		/// Returns false with a default value when the selector's index is outside the list.
		/// </summary>
		public bool TryGetCurrentValue(out T_Value value)
		{
			int currentIndex = _optionSelector.CurrentIndex;
			if (currentIndex < 0 || currentIndex >= _valuesList.Count)
			{
				value = default;
				return false;
			}
			value = _valuesList[currentIndex];
			return true;
		}

		private static int TryFindValueIndex(in IReadOnlyList<T_Value> valuesList, in T_Value value)
		{
			int count = valuesList.Count;
			for (int i = 0; i < count; i++)
			{
				// The first equal element wins, so duplicate values always map to their lowest
				// index.
				if (valuesList[i].Equals(value))
				{
					return i;
				}
			}
			return -1;
		}

		private static List<string> ComputeStringList<T>(in IReadOnlyList<T> list, Func<T, string> formatingFunction = null)
		{
			List<string> stringList = new List<string>();
			int count = list.Count;
			for (int i = 0; i < count; i++)
			{
				T item = list[i];
				// Null items are shown as an empty string, and neither ToString nor the formatting
				// function is called for them.
				if (item == null)
				{
					stringList.Add(string.Empty);
					continue;
				}
				string str = (formatingFunction == null) ? item.ToString() : formatingFunction(item);
				stringList.Add(str);
			}
			return stringList;
		}
	}
}
