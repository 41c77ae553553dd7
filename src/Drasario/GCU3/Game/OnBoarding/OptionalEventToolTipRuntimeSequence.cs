/*
 * Sets the optional-race tooltip on the current game mode's race selection data module. The
 * tooltip runtime base calls ApplyToolTip during Start.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class OptionalEventToolTipRuntimeSequence : ISpecificToolTipRuntimeSequence
    {
        #region constructor

        public OptionalEventToolTipRuntimeSequence(OptionalEventToolTipSequence sequence)
            : base(sequence)
        {
            ;
        }

        #endregion

        #region protected methods

        protected override void ApplyToolTip()
        {
            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;
            if (currentGameMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No GameMode");
                return;
            }

            // Without this module, an error is logged and the tooltip is left unset; as in the
            // missing-mode case above, the base still finishes the sequence afterwards.
            if (currentGameMode.TryGetFirstModuleOfType(out IRaceSelectionDataModule raceSelectionDataModule) == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No IRaceSelectionDataModule");
                return;
            }

            raceSelectionDataModule.SetOptionalRaceToolTip(Sequence.ToolTipLocalizedString.Identifier);
        }

        #endregion
    }
}
