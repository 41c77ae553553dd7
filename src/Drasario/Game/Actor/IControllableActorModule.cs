using Drasario.Common;
using Drasario.Common.Inputs;
using Drasario.Game.Actor.Controller;
using UnityEngine.InputSystem;

namespace Drasario.Game.Actor
{
    // A actor module that needs to be controlled by user inputs. Provides access to controller and player input.
    public interface IControllableActorModule : IActorModule
    // IDeletable is implemented by IActorModule
    {
        /// <summary>
        /// Reset and read by GameController every frame while it is enabled.
        /// </summary>
        public IInputController InputController { get; }
        public PlayerInput PlayerInput { get; }

        public void ApplyConfig(GameControllerConfig config);
    }
}
