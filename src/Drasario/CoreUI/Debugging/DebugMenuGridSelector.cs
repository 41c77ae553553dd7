/*
 * Grid selector widget that keeps no state: the label and item read empty, the index reads -1, and
 * the setters, Init, value replacement and reset do nothing.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuGridSelector : MonoBehaviour, IDebugMenuWidget
	{
		/// <summary>
		/// Explicit interface member that forwards to the component's own gameObject.
		/// </summary>
		GameObject IDebugMenuWidget.gameObject => base.gameObject;

		public string Label => string.Empty;
		public string SelectedItem { get => string.Empty; set { } }
		/// <summary>
		/// Always reports -1, which lies outside the valid index range.
		/// </summary>
		public int SelectedIndex { get => -1; set { } }

		public event Action<int> ValueChanged { add { } remove { } }

		public void Init(string label, List<string> values)
		{
		}

		public void SetNewValues(List<string> values)
		{
 		}

		public void SetIndexWithoutNotify(int index)
		{
		}

		public void ResetSelection()
		{

		}
	}
}
