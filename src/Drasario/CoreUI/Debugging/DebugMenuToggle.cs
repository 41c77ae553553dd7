/*
 * Toggle widget with an empty label, IsOn fixed at false, and an Init that ignores its label.
 */
using Drasario.Common;
using UnityEngine.Events;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuToggle : IDebugMenuToggle
	{
		/// <summary>
		/// Never assigned, so it returns null.
		/// </summary>
		public override UnityEvent<bool> OnValueChanged { get; }
		public override string Label => string.Empty;

		public override void Init(string label)
		{
		}

		public override bool IsOn { get => false; set { } }
	}
}
