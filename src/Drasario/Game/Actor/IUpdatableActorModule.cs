using Drasario.Common;

namespace Drasario.Game.Actor
{
    /// <summary>
    /// An actor module that needs to be updated must implement this interface.
    /// </summary>
    public interface IUpdatableActorModule : IActorModule
    // IDeletable is implemented by IActorModule
    {
        /// <summary>
        /// Called once per frame with the frame delta.
        /// </summary>
        void Update(float deltaTime);
    }
}
