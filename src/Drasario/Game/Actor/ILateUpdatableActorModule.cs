using Drasario.Common;

namespace Drasario.Game.Actor
{
    /// <summary>
    /// An actor module that needs to be late updated must implement this interface.
    /// </summary>
    public interface ILateUpdatableActorModule : IActorModule
    // IDeletable is implemented by IActorModule
    {
        /// <summary>
        /// Called after every Update of the frame.
        /// </summary>
        void LateUpdate(float deltaTime);
    }
}
