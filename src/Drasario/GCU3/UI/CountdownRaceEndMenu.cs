/*
 * End screen for a countdown race. Show pauses the game and then reads the countdown module and
 * the race mode data of the current game mode. From them it fires a win or lose UnityEvent and
 * fills in the track name and the module's current time. Hide resumes the game. The paired context
 * switches off back and menu actions and reports the virtual mouse as displayed.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Formatting;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race;
using Drasario.GCU3.Racing;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class CountdownRaceEndMenu
        : IContextualizedMenu<CountdownRaceEndMenuContext>,
            IToggleableUI,
            IHelpBarContent
    {
        System.Collections.Generic.IReadOnlyList<UniqueId> IHelpBarContent.GetHelpBarElementUniqueIds() => _defaultHelpBarElements;

        public bool IsShown => enabled;

        public override void Show()
        {
            // Pausing happens before base.Show and is skipped when no PauseManager instance
            // exists. Hide resumes the same way.
            TrueSingleton<PauseManager>.Instance?.PauseGame();

            base.Show();

            // If either lookup fails, the menu stays shown, no event fires and both texts keep
            // their previous content.
            if (
                !BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                    out CountdownRaceModeModule countdownRaceModeModule
                )
            )
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(
                    "There is no [CountdownRaceModeModule] in this gamemode !"
                );
                return;
            }

            GCU3RaceModeHelpers.TryGetGCU3RaceModeData(out GCU3RaceModeData raceModeData);
            if (raceModeData is null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(
                    "This is not a [GCU3RaceModeData] !"
                );
                return;
            }

            if (countdownRaceModeModule.HasWin)
                _onWinEvent?.Invoke();
            else
                _onLoseEvent?.Invoke();

            GCU3Race race = raceModeData.Race as GCU3Race;

            // A null race name is shown as an empty string.
            _trackNameText.text = race.RaceName ?? "";

            var time = countdownRaceModeModule.CurrentTime;
            // A negative time is shown as zero, so a countdown that ended at -1.5 seconds displays
            // 0.
            if (time < 0)
                time = 0;
            _timeText.text = StringFormattingTools.FormatTime(
                TimeSpan.FromSeconds(time),
                false,
                true,
                false,
                false
            );
        }

        public override void Hide()
        {
            TrueSingleton<PauseManager>.Instance?.ResumeGame();
            base.Hide();
        }

        [SerializeField]
        [UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _defaultHelpBarElements = new ();
        
        [SerializeField]
        private UnityEvent _onWinEvent;

        [SerializeField]
        private UnityEvent _onLoseEvent;

        [SerializeField]
        private TextMeshProUGUI _timeText;

        [SerializeField]
        private TextMeshProUGUI _trackNameText;
    }

    public class CountdownRaceEndMenuContext
        : MenuContext,
            IVirtualMouseDisplayerMenuContext
    {
        public CountdownRaceEndMenuContext(
            CountdownRaceEndMenu handler,
            MenuContext ownerContext = null
        )
            : base(
                handler,
                ownerContext,
                MenuContext.ActionFlags.UseMenu | MenuContext.ActionFlags.UseBack,
                MenuContext.OptionFlags.None
            )
        {
            // These assignments override the menu and back flags passed to the base, so both
            // actions stay off.
            IsUsingBack = false;
            IsUsingMenu = false;
        }

        /// <summary>
        /// This context always reports the virtual mouse as displayed.
        /// </summary>
        public bool IsMouseDisplayed => true;
    }
}
