/*
 * Typed base for save modules that pairs a settings asset with the strategy passed to the untyped
 * base. By default TryNew, TryLoad and TrySave do no I/O. They report true only when both the
 * strategy and the settings are present. Delete clears the settings before calling the base, so
 * later calls report false.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Game.Save
{
    public abstract class IRuntimeSaveModule<t_settings> : IRuntimeSaveModule
        where t_settings : ISaveModuleSettings
    {
        private t_settings _settings = default;
        public t_settings Settings => _settings;

        protected IRuntimeSaveModule(in ISaveStrategy strategy, in t_settings settings) : base(strategy)
        {
            _settings = settings;
        }

        public override void Delete()
        {
            _settings = default;
            base.Delete();
        }

        public override Task<bool> TryNew()
        {
            bool result = Strategy != null && Settings != null;
            return Task.FromResult(result);
        }

        public override async Task<bool> TryLoad()
        {
            return Strategy != null && Settings != null;
        }

        public override void Unload()
        {
        }

        public override async Task<bool> TrySave() { return Strategy != null && Settings != null; }
    }
}
