using Drasario.Core.Savegame;
using System.Threading.Tasks;

namespace Drasario.Core.Boot
{
    public class MountSaveStep : IBootStep
    {
        #region Constructor

        public MountSaveStep() : base("Mount Save", true)
        { }

        #endregion

        #region Methods

        protected override async Task InternalProcess()
        {
            // MountAsync is awaited, so this step is marked done only after mounting
            // completes.
            await TrueSingleton<SavegameWriter>.Instance.MountAsync();

            // Yields so the step still completes asynchronously.
            await Task.Yield();
        }

        #endregion
    }
}
