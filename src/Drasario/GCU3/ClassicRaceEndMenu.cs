/*
 * Drives the end-of-race menu for a classic race. Each Show runs the base show, initializes the
 * leaderboard and then raises either the win or the lose UnityEvent, depending on the current race
 * mode's result. The menu also supplies its default help-bar element ids, and its context type
 * sets the menu's action flags and keeps the virtual mouse displayed.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3
{
    [UseVisualElements]
    public sealed class ClassicRaceEndMenu : IContextualizedMenu<ClassicRaceEndMenuContext>, IToggleableUI, IHelpBarContent
    {
        [SerializeField]
        private UnityEvent                                  _onWinEvent = null;

        [SerializeField]
        private UnityEvent                                  _onLoseEvent = null;

        /// <summary>
        /// Ids linked to HelpBarElement entries, returned unchanged by GetHelpBarElementUniqueIds.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId>                              _defaultHelpBarElements = new();

        [SerializeField]
        private EndRaceLeaderboardUI                        _leaderboard = null;

        [SerializeField]
        private LocalizedTextMeshPro                        _trackNameLocalizedText = null;



        public bool IsShown => enabled;

        public override void Show()
        {
            base.Show();
            // Init runs after base.Show, so the leaderboard is initialized and the win or lose
            // event fires every time the menu is shown.
            Init();
        }

        private void Init()
        {
            _leaderboard.Initialize();

            if (HasPlayerWin())
            {
                _onWinEvent?.Invoke();
            }
            else
            {
                _onLoseEvent?.Invoke();
            }
        }

        private bool HasPlayerWin()
        {
            // The current game mode must implement IGCU3RaceMode; otherwise the as-cast yields
            // null and this call throws NullReferenceException.
            return (GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode).HasWinRaceMode();
        }

        IReadOnlyList<UniqueId> IHelpBarContent.GetHelpBarElementUniqueIds() => _defaultHelpBarElements;
    }

    public class ClassicRaceEndMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        public ClassicRaceEndMenuContext(ClassicRaceEndMenu handler, MenuContext ownerContext = null) : base(handler: handler, ownerContext, ActionFlags.UseDirectionDown | ActionFlags.UseBack)
        {
            IsUsingBack = false;
            IsUsingMenu = false;
        }

        public bool IsMouseDisplayed => true;
    }
}
