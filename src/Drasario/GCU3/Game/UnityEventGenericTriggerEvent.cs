/*
 * Forwards the base class's first-entry and last-exit callbacks to two inspector-assigned
 * UnityEvents, passing the actor along.
 */
using Drasario.Game.Actor;
using UnityEngine.Events;

namespace Drasario.GCU3.Game
{
    /// <summary>
    /// Simple Generic Event that calls a UnityEvent
    /// </summary>
    public sealed class UnityEventGenericTriggerEvent : IGenericTriggerEvent
    {
        // Unity Editor

        [UnityEngine.Space]
        [UnityEngine.SerializeField] private UnityEvent<Drasario.Game.Actor.IActor> _onTriggerEnterEvent = null;
        /// <summary>
        /// Raised when an actor's last counted exit occurs.
        /// </summary>
        [UnityEngine.SerializeField] private UnityEvent<Drasario.Game.Actor.IActor> _onTriggerExitEvent = null;
        
        // IGenericTriggerEvent -------------------------------------

        protected override void _OnTriggerEnter(Drasario.Game.Actor.IActor actor)
        {
            // An unassigned event is skipped by the null-conditional call.
            _onTriggerEnterEvent?.Invoke(actor);
        }

        protected override void _OnTriggerExit(Drasario.Game.Actor.IActor actor)
        {
            _onTriggerExitEvent?.Invoke(actor);
        }
    }
}
