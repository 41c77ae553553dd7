/*
 * Moves the car dealer to its next room through the current game mode's quick-nav module when
 * clicked, and ignores further clicks, including their base click events, until that move
 * completes.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game.CarDealer;

namespace Drasario.GCU3.UI
{
    using System.Threading.Tasks;

    public sealed class CarDealerSwitchRoomCursorNavigatorButtonAR : CursorNavigatorButtonAR
    {
        private bool _isSwitchingRoom;
        
        public override void Click()
        {
            if (_isSwitchingRoom)
                return;
            
            base.Click();
            
            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out CarDealerQuickNavModule carDealerQuickNavModule)) 
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>($"{GetType().Name}", "Couldn't retrieve CarDealerQuickNavModule");
            else
            {
                _isSwitchingRoom = true;
                // ContinueWith runs whether the task succeeds, faults or is cancelled, so the
                // guard is always released; ExecuteSynchronously clears it on the completing
                // thread.
                carDealerQuickNavModule.GoToNextRoom().ContinueWith(_ => _isSwitchingRoom = false, TaskContinuationOptions.ExecuteSynchronously);
            }
        }
    }
}
