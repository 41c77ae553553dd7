/*
 * A control handler that can be switched on and off and that reports whether the next radio is
 * requested.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.GCU3.GameController
{
	public interface IRadioNextControlHandler : IControlHandler
	{
		bool IsControlHandlerEnabled { set; get; }
		bool IsNextRadioRequested { get; }
	}
}
