using System;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// Base class for various module types in Input system.
    /// A module is a subsystem that presents aspect of Input system.
    /// </summary>
    public abstract class IInputManagerModule : IDisposable
    {
        /// <summary>
        /// Called by the manager in OnDestroy for each module it created.
        /// </summary>
        public abstract void Dispose();
    }
}
