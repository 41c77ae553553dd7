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
            // MountAsync is not awaited, so this step may be marked done before mounting
            // completes.
            TrueSingleton<SavegameWriter>.Instance.MountAsync();

            // Yields so the step still completes asynchronously.
            await Task.Yield();
        }

        #endregion
    }
}
