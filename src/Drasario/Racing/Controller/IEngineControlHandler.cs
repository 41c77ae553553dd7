/*
 * Engine pedal control handler: an enable switch, the pedal position, the raw pedal input, and a
 * callback when a handler commits its pedal position.
 */
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Common;

namespace Drasario.Racing.Controller
{
    public interface IEngineControlHandler : IControlHandler, IDeletable
    {
        bool IsEngineHandlerEnabled { get; set; }
        float EnginePedalPosition { get; }
        void OnEnginePedalPositionCommitted(IEngineControlHandler committedHandler, bool isEngineControlEnabled);

        float RetrieveEnginePedalRawInput();
    }
}
