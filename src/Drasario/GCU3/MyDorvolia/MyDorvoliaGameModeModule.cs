/*
 * Hooks the account flow into game mode start. It looks up the priority settings, the title screen
 * module and the save module. If the window was never shown, it asks the title screen to hold its
 * fade-out menu. It then queues the flow with the priority manager. When the flow finishes, the
 * handler is disposed, the hold is released if it was taken, and the title screen refreshes its
 * reminder.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Network;
using Drasario.GCU3.Save;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaGameModeModule : IGameModeModule
    {
        private MyDorvoliaSettings _myDorvoliaSettings;

        private GameModes.TitleScreen.TitleScreenModule _titleScreenModule;

        /// <summary>
        /// Records whether a fade-out request was registered, so that only a request actually made
        /// is unregistered.
        /// </summary>
        private bool _hasRegisterFadout = false;

        public MyDorvoliaGameModeModule(IGameMode gameMode, MyDorvoliaSettings myDorvoliaSettings) : base(gameMode)
        {
            _myDorvoliaSettings = myDorvoliaSettings;
        }

        public override void Delete()
        {
            _myDorvoliaSettings = null;
            _titleScreenModule = null;

            base.Delete();
        }

        public override void OnGameModeStart()
        {
            if (!IGameManager.Instance.GameSettingsContainer.TryGetSettings<GCU3PriorityManagerSettings>(out var priorityManagerSettings))
            {
                // The priority settings are required, and their absence throws. A missing title
                // screen or save module is only logged and queues no flow.
                throw new Exception($"Couldn't find {nameof(priorityManagerSettings)} in the gameSettingsContainer.");
            }

            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<GameModes.TitleScreen.TitleScreenModule>(out _titleScreenModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"There are no {nameof(GameModes.TitleScreen.TitleScreenModule)}.");
                return;
            }

            var saveModule = GCU3SaveStrategy.Instance.GetModule<MyDorvoliaSaveModule>();
            if (saveModule == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"There are no {nameof(MyDorvoliaSaveModule)}.");
                return;
            }

            // The fade-out request is registered only while the save module reports the window as
            // never displayed.
            if (!saveModule.HasDisplayedMyDorvoliaWindow())
            {
                _titleScreenModule.RegisterFadoutMenuRequest(this);
                _hasRegisterFadout = true;
            }

            var priorityRequest = new PriorityRequest(priorityManagerSettings.ShowMyDorvoliaPriorityParameters, StartMyDorvoliaFlow);

            // StartMyDorvoliaFlow doesn't run here. It runs when the priority manager executes the
            // request.
            PriorityManager.Instance.RequestTaskExecution(priorityRequest);
        }

        private async Task StartMyDorvoliaFlow(CancellationToken token)
        {
            var myDorvoliaFlowHandler = new MyDorvoliaFlowHandler(_myDorvoliaSettings);

            // The flow always starts from the AutoLogin state.
            await myDorvoliaFlowHandler.ProcessMyDorvolia(MyDorvoliaStates.AutoLogin);

            myDorvoliaFlowHandler.Dispose();

            if (_hasRegisterFadout)
            {
                _titleScreenModule.UnregisterFadoutMenuRequest(this);
            }

            // The reminder is refreshed after every flow, whether or not a fade-out request was
            // registered.
            _titleScreenModule.RefreshMyDorvoliaReminder();
        }
    }
}
