/*
 * Sets the mandatory-race tooltip on the current game mode's race selection data module. The
 * tooltip runtime base calls ApplyToolTip during Start.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class MandatoryEventToolTipRuntimeSequence : ISpecificToolTipRuntimeSequence
    {
        #region constructor

        public MandatoryEventToolTipRuntimeSequence(MandatoryEventToolTipSequence sequence)
            : base(sequence)
        {
            ;
        }

        #endregion

        #region protected methods

        protected override void ApplyToolTip()
        {
            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;
            // A missing game mode or a missing IRaceSelectionDataModule each logs an error and
            // leaves the tooltip unset; the base still sends the finish event after ApplyToolTip
            // returns.
            if (currentGameMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No GameMode");
                return;
            }

            if (currentGameMode.TryGetFirstModuleOfType(out IRaceSelectionDataModule raceSelectionDataModule) == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No IRaceSelectionDataModule");
                return;
            }

            raceSelectionDataModule.SetMandatoryRaceToolTip(Sequence.ToolTipLocalizedString.Identifier);
        }

        #endregion
    }
}
