/*
 * Base contract for per-frame mouse position sources: the owner calls Initialize once, calls
 * Update every frame with the virtual mouse to feed, and calls Delete at teardown.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Input
{
    public abstract class IBaseMouseInputPositionHandler : IDeletable
    {
        public abstract bool IsUsingMouse { get; }
        public abstract Vector2 MousePosition { get; }
        public virtual void Initialize()
        {

        }
        public virtual void Delete() { }

        public abstract void Update(GCU3VirtualMouseInput virtualMouseInput);
    }
}
