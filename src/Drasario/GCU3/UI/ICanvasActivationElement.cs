/*
 * Raises an event with itself and a bool when its activation changes.
 */
using System;

namespace Drasario.GCU3.UI
{
	public interface ICanvasActivationElement
	{
		event Action<ICanvasActivationElement, bool> ElementActivationChanged;
	}
}
