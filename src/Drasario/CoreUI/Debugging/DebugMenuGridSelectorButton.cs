/*
 * Grid selector button that reports empty text and a null Rect. Its press, init, interactable and
 * scroll methods do nothing, and its event drops handlers.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuGridSelectorButton : MonoBehaviour
	{
		public string Text => string.Empty;
		public RectTransform Rect => null;

		public event Action<string> ButtonPressed { add { } remove { } }

		public void OnButtonPressed()
		{
		}

		public void Init(string text)
		{
		}

		public void SetInteractable(bool interactable)
		{

		}

		public void UpdateScrollIfSelected(bool teleport = false)
		{
		}
	}
}
