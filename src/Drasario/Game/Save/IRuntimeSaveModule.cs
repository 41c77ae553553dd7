/*
 * Base for save modules that keep an ISaveStrategy given at construction and expose it through
 * Strategy. Subclasses supply new, load, unload and save. TryInit succeeds by default, and Delete
 * unloads and then drops the strategy.
 */
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.Game.Save {
    public abstract class IRuntimeSaveModule : ISaveModule, IDeletable {
        private ISaveStrategy _strategy;

        public ISaveStrategy Strategy => _strategy;

        protected IRuntimeSaveModule(in ISaveStrategy strategy) {
            _strategy = strategy;
        }

        public virtual void Delete() {
            // Unload runs before the strategy is cleared, so an override of Unload can still reach
            // Strategy.
            Unload();
            _strategy = null;
        }

        public virtual async Task<bool> TryInit() {
            return true;
        }

        public abstract Task<bool> TryNew();
        public abstract Task<bool> TryLoad();
        public abstract void Unload();

        public abstract Task<bool> TrySave();
    }
}
