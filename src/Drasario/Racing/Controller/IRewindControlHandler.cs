/*
 * Defines a rewind control handler that adds two parameterless notification events and a settable
 * enable flag to the shared control and deletion contracts.
 */
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Common;
using System;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// RewindAskedEvent and RewindEndedEvent bracket a rewind.
    /// </summary>
    public interface IRewindControlHandler : IControlHandler, IDeletable
    {
        event Action RewindAskedEvent;
        event Action RewindEndedEvent;

        /// <summary>
        /// Both get and set are exposed, so callers can switch rewind handling on or off.
        /// </summary>
        bool IsRewindHandlerEnabled { get; set; }
    }
}
