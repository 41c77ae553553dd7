/*
 * Brake control handler contract for the brake pedal and handbrake: an enable switch, current
 * positions, raw input reads, and callbacks when a handler commits pedal or handbrake values with
 * braking control on or off.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Game.Actor;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    public interface IBrakeControlHandler : IControlHandler, IDeletable
    {
        bool IsBrakeHandlerEnabled { get; set; }

        float BrakePedalPosition { get; }
        float HandbrakePosition { get; }

        void OnBrakingPedalPositionCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled);
        void OnHandbrakeCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled);

        float RetrieveBrakePedalRawValue();
        float RetrieveHandBrakeRawValue();
    }

  
}
