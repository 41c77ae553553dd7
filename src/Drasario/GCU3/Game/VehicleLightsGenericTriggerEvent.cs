/*
 * Turns on a vehicle's light trigger state when an actor first enters the triggers and turns it
 * off when it last leaves.
 */
using Drasario.Game.Actor;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    /// <summary>
    /// Generic Event to switch the vehicle lights trigger state on and off
    /// </summary>
    public sealed class VehicleLightsGenericTriggerEvent : IGenericTriggerEvent
    {
        // IGenericTriggerEvent -------------------------------------

        protected override void _OnTriggerEnter(IActor actor)
        {
            // The actor is treated as a Component to look up a GCU3VehicleLighter on its object;
            // actors without one are ignored.
            if (((Component)actor).TryGetComponent(out GCU3VehicleLighter _lighter))
            {
                _lighter.SetVehicleLightTriggerState(true);
            }
        }

        protected override void _OnTriggerExit(IActor actor)
        {
            if (((Component)actor).TryGetComponent(out GCU3VehicleLighter _lighter))
            {
                _lighter.SetVehicleLightTriggerState(false);
            }
        }
    }
}
