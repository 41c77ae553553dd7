using Drasario.Common;

namespace Drasario.Game.Actor.Controller
{
    public interface IControlHandler : IDeletable
    {
        void Reset();

        /// <remarks>
        /// True when has been modified.
        /// </remarks>
        bool TryUpdate();

        /// <summary>
        /// Gives the module that owns this handler.
        /// </summary>
        IControllerModule GetParentModule();
    }
}
