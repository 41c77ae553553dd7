/*
 * A control handler that can be switched on and off and that exposes a two-axis Vector2 input for
 * the cockpit camera.
 */
using Drasario.Game.Actor.Controller;
using UnityEngine;

namespace Drasario.GCU3.GameController
{
	public interface ICockpitCameraControlHandler : IControlHandler
	{
		bool IsControlHandlerEnabled { set; get; }
		Vector2 InputValue { get; }
	}
}
