/*
 * Button widget that keeps nothing: Label reads empty, writes to it are dropped, and Init ignores
 * its label and callback.
 */
using Drasario.Common;
using System;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuButton : IDebugMenuButton
	{
		public override string Label { get => string.Empty; set { } }

		public override void Init(string label, Action onClick)
		{
		}
	}
}
