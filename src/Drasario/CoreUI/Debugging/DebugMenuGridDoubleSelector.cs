/*
 * Two-level grid selector whose second index always reads 0 and whose methods ignore their
 * arguments, including the callback meant to build the second list.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuGridDoubleSelector : MonoBehaviour
	{
		public int SecondSelectedIndex => 0;

		/// <summary>
		/// Handlers are discarded on add, so subscribers are never called.
		/// </summary>
		public event Action<int> ValueChanged { add { } remove { } }

		public void Initialize(string label, List<string> firstDataList, Func<string, List<string>> secondSectorInitializer)
		{
		}

		public void SetIndexValues(int firstIndex, int secondIndex)
		{
		}
	}
}
