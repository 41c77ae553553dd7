/*
 * End screen for a gentle run race. Show pauses the game when a PauseManager exists and shows the
 * base menu. Init then fills in the track name and a completion percentage and fires a win or lose
 * UnityEvent. Hide resumes the game. A win always reads as 100 percent, while a loss uses the
 * module's completion at the finish. The paired context turns off back and menu actions and
 * reports the virtual mouse as displayed.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race;
using Drasario.GCU3.RaceMode;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class GentleRunRaceEndMenu
        : IContextualizedMenu<GentleRunRaceEndMenuContext>,
            IToggleableUI,
            IHelpBarContent
    {
        private const string PERCENTAGE_SYMBOL = "%";
        private const float MAXIMUM_PERCENT_VALUE = 100.0f;

        System.Collections.Generic.IReadOnlyList<UniqueId> IHelpBarContent.GetHelpBarElementUniqueIds() => _defaultHelpBarElements;

        public bool IsShown => enabled;

        public override void Show()
        {
            if (TrueSingleton<PauseManager>.HasInstance)
                TrueSingleton<PauseManager>.Instance.PauseGame();

            base.Show();
            // Init runs after base.Show, so each showing rereads the current game mode and its
            // result.
            Init();
        }

        public override void Hide()
        {
            if (TrueSingleton<PauseManager>.HasInstance)
                TrueSingleton<PauseManager>.Instance.ResumeGame();
            
            base.Hide();
        }

        private void Init()
        {
            if (
                !(BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode as IGCU3RaceMode)
                    .TryGetFirstModuleOfType(
                        out GentleRunRaceModeModule gentleRunRaceModeModule
                    )
            )
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(
                    "There is no GentleRunRaceModeModule !"
                );
            }

            bool hasWin = HasPlayerWin();
            string trackNameLocalizationId =
                GCU3RaceModeHelpers.GetCurrentTrackNameIdentifier();

            // The label is enabled before the track's localization id is bound to it.
            _trackNameLocalizedText.enabled = true; 
            _trackNameLocalizedText.SetUniqueId(trackNameLocalizationId);
            
            float progression;

            // A loss uses CompletionAtFinish, which the scaling below treats as a fraction of 1. A
            // win uses 100 directly: 100 times 100 gives 10000, which the clamp brings back to
            // 100.
            if (hasWin)
                progression = MAXIMUM_PERCENT_VALUE;
            else
                progression = gentleRunRaceModeModule.CompletionAtFinish;

            var progressionText = "100%";
            // The value is truncated, then clamped to 0..100. A completion of 0.423 becomes
            // (int)42.3 = 42.
            var progressionAsPercentage =
                Mathf.Clamp((int)(progression * MAXIMUM_PERCENT_VALUE), 0, 100);

            // The text is passed by ref so the helper writes the formatted value into it,
            // following the current culture's positive percent pattern.
            NoAllocStringHelper.FormatPositivePercentage(
                ref progressionText,
                progressionAsPercentage,
                PERCENTAGE_SYMBOL,
                System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentPositivePattern
            );
            _raceProgressionText.text = progressionText;

            if (hasWin)
                _onWinEvent?.Invoke();
            else
                _onLoseEvent?.Invoke();
        }

        private bool HasPlayerWin()
        {
            var gcu3RaceMode = BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode as IGCU3RaceMode;
            return gcu3RaceMode.HasWinRaceMode();
        }

        [SerializeField]
        [UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _defaultHelpBarElements = new ();
        
        [SerializeField]
        private UnityEvent _onWinEvent;

        [SerializeField]
        private UnityEvent _onLoseEvent;

        [SerializeField]
        private LocalizedTextMeshPro _trackNameLocalizedText;
        
        [SerializeField]
        private TextMeshProUGUI _raceProgressionText;
    }

    public class GentleRunRaceEndMenuContext
        : MenuContext,
            IVirtualMouseDisplayerMenuContext
    {
        public GentleRunRaceEndMenuContext(
            GentleRunRaceEndMenu handler,
            MenuContext ownerContext = null
        )
            : base(
                handler,
                ownerContext,
                MenuContext.ActionFlags.UseMenu | MenuContext.ActionFlags.UseBack,
                MenuContext.OptionFlags.None
            )
        {
            IsUsingBack = false;
            IsUsingMenu = false;
        }

        public bool IsMouseDisplayed => true;
    }    
}
