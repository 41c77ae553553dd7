/*
 * Ties a state machine state to the first UI module of the requested type found on the game mode,
 * showing it on entry and hiding it on exit. The async show is started but not awaited, and the
 * module is hidden before the base exit logic runs.
 */
using Drasario.Common;
using Drasario.Core.Game;

namespace Drasario.CoreUI.Game
{
    /// <summary>
    /// State with an associated UIModule
    /// </summary>
    public class GenericUIFsmState<t_uiModule> : IGameModeFsmState where t_uiModule: IGameModeModule, IGameModeUIModule
    {
        private t_uiModule _uiModule;
        public GenericUIFsmState(int stateId, IGameMode gameMode, int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {
            if (!gameMode.TryGetFirstModuleOfType(out _uiModule))
            {
                Logger.LogError(GetType().Name, $"The game mode should have a {typeof(t_uiModule)}");
            }
        }

        public override void Delete()
        {
            // The module reference is dropped before the base deletion runs.
            _uiModule = default;
            base.Delete();
        }
        public override void OnEnterState()
        {
            base.OnEnterState(); 
            _uiModule.ShowAsync();
        }

        public override void OnExitState()
        {
            _uiModule.Hide();
            base.OnExitState();
        }
    }
}
