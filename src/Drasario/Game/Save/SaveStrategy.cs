/*
 * Holds the per-instance data of SaveStrategy<T>: the module list (null until Initialize supplies
 * one), the current State starting at Booting, and the handlers invoked by SetState.
 */
using System.Collections.Generic;

namespace Drasario.Game.Save
{
    public abstract partial class SaveStrategy<t_SpecializedSaveStrategy>
    {
        private List<ISaveModule> _modules = null;
        private SaveStrategy.State _currentState = SaveStrategy.State.Booting;
        public StateChangedDelegate _stateChangedEvent = null;
    }
}
