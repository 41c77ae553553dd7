using Drasario.Common;
using UnityEngine;

namespace Drasario.Game.Actor
{
    /// <summary>
    /// An actor module that needs to be fixed updated must implement this interface.
    /// </summary>
    public interface IFixedUpdatableActorModule : IActorModule
    // IDeletable is implemented by IActorModule
    {
        /// <summary>
        /// Called with the fixed step, not the frame delta.
        /// </summary>
        void FixedUpdate(float fixedDeltaTime);
    }
}
