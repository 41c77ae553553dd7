/*
 * Input field widget that reports an empty label and text and ignores both Init and SetValue.
 */
using Drasario.Common;
using System;
using UnityEngine.Events;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuInputField : IDebugMenuInputField
	{
		public override string Label => string.Empty;
		public override string Text => string.Empty;
		/// <summary>
		/// Never assigned, so it returns null.
		/// </summary>
		public override UnityEvent<string> OnValueChanged { get; }

		public override void Init(string label, Action<string> onValueChanged)
		{
		}
		public override void SetValue(string text)
		{
		}
	}
}
