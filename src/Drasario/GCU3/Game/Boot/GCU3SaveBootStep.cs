/*
 * Mounts the savegame storage, then initializes and starts the GCU3 save strategy as one boot
 * step. A failed mount is only logged, and the step carries on. A successful TryInit raises
 * BootStepInitialized, a failed one logs an error, and TryStart runs in both cases.
 */
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.Savegame;
using Drasario.GCU3.Save;
using System;
using System.Threading.Tasks;

namespace Drasario.GCU3.Game.Boot
{
    public sealed class GCU3SaveBootStep : IBootStep
    {
        public event Action BootStepInitialized
        {
            // Removing before adding keeps a handler subscribed once, however often it is added.
            add
            {
                _bootStepInitializedEvent -= value;
                _bootStepInitializedEvent += value;
            }
            remove
            {
                _bootStepInitializedEvent -= value;
            }
        }

        Action _bootStepInitializedEvent;

        public GCU3SaveBootStep() : base("GCU3SaveBootStep") { }

        protected override async Task InternalProcess()
        {
            if (!await TrueSingleton<SavegameWriter>.Instance.MountAsync())
            {
                IDrasarioLogger.Log<GCU3Tags.Booting>("Error while mounting the save.");
            }

            // Yields so that initialization resumes in a later continuation rather than running
            // inline after the mount.
            await Task.Yield();

            if (await TrueSingleton<GCU3SaveStrategy>.Instance.TryInit())
            {
                _bootStepInitializedEvent?.Invoke();
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.Booting>("Error in the GCU3SaveStrategy.TryInit. Check, as this may render all save system ineffective !");
            }

            await TrueSingleton<GCU3SaveStrategy>.Instance.TryStart();
        }
    }
}
