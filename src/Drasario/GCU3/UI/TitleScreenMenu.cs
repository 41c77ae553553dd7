/*
 * Main title screen menu whose buttons start the career, open play mode selection, show options or
 * credits, or quit. Each handler first checks a short no-interaction window that Show and regained
 * focus restart and Update counts down, so presses in the first frames after the menu appears are
 * ignored. The career button picks what to start from the current story chapter and notifies
 * CareerButtonPressed subscribers before that choice.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.PlayGo;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.MyDorvolia;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class TitleScreenMenu : IContextualizedMenu<TitleScreenMenuContext>, IFullScreenMenu, IHelpBarContent, IMyDorvoliaConnectedReminderMenu
    {
        /// <summary>
        /// The add accessor removes the delegate before adding it, so subscribing the same handler
        /// twice still invokes it only once.
        /// </summary>
        public event Action CareerButtonPressed
        {
            add
            {
                this._careerButtonPressedEvent -= value;
                this._careerButtonPressedEvent += value;
            }
            remove { this._careerButtonPressedEvent -= value; }
        }

        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _defaultHelpBarElements = new List<UniqueId>();

        [SerializeField] private GameObject _myDorvoliaReminder;
        [SerializeField] private TextMeshProUGUI _myDorvoliaReminderUsernameText;
        [SerializeField] private PlayGoButtonProhibiter _careerProhibiter;
        [SerializeField] private PlayGoButtonProhibiter _freePlayProhibiter;

        /// <summary>
        /// Counts remaining frames as a float, though it is set from the integer constant below.
        /// </summary>
        private float _noInteractionFrameRemaining = 0f;
        /// <summary>
        /// For example, after Show, five Update calls bring the counter from 5 to 0, and button
        /// presses are ignored until then.
        /// </summary>
        private const int NO_INTERACTION_FRAMES = 5;
        private Action _careerButtonPressedEvent;

        [Preserve]
        public void OnButtonCareerPressed()
        {
            if (!CanInteract())
                return;

            // When the prohibiter reports the button unavailable, the press is ignored before any
            // story lookup.
            if (!_careerProhibiter.IsAvailable())
                return;

            // With no current chapter in the main book, an error is logged and nothing starts;
            // CareerButtonPressed is not raised either.
            if (!GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(GCU3StoryProgressionHelper.GetMainBookUniqueId(), out ChapterDescription chapterDescription))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Couldn't find current chapter in the story.");
                return;
            }

            // Raised once a chapter is found, before any of the three start paths below is chosen.
            _careerButtonPressedEvent?.Invoke();

            // Priority order: an unvalidated chapter intro first, then the chapter's main
            // performance shop, and only then the next onboarding race.
            if (chapterDescription.ChapterIntroBehavior != null && !chapterDescription.ChapterIntroBehavior.IsValidated(chapterDescription))
            {
                chapterDescription.ChapterIntroBehavior.StartGameMode();
                return;
            }

            // Taken only when the chapter has a shop availability object that yields a main
            // country uid.
            if (chapterDescription.ChapterPerformanceShopAvailability != null && chapterDescription.ChapterPerformanceShopAvailability.TryGetMainPerformanceShopCountryUid(out UniqueId performanceShopUniqueId))
            {
                PerformanceShopStarterHelper.StartGameMode(performanceShopUniqueId);
                return;
            }

            GCU3StoryOnBoardingHelper.StartNextOnBoardingRace();
        }

        [Preserve]
        public void OnButtonFreePlayPressed()
        {
            if (!CanInteract())
                return;

            if (!_freePlayProhibiter.IsAvailable())
                return;

            TitleScreenMenusContainerModule titleScreenMenusContainerModule;
            // The play mode selection menu is reached through the title screen container module of
            // the current game mode.
            GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out titleScreenMenusContainerModule);
            titleScreenMenusContainerModule.PrefabInstance.PlayModeSelectionMenu.Show();
        }

        [Preserve]
        public void OnButtonSettingsPressed()
        {
            if (!CanInteract())
                return;

            OptionsMenuHelper.TryDisplayOptionsMenu(true);
        }

        [Preserve]
        public void OnButtonCreditsPressed()
        {
            if (!CanInteract())
                return;

            CommonMenusManager.Instance.CreditsMenuPlayer.PlayCredits();
        }

        [Preserve]
        public void OnButtonQuitGamePressed()
        {
            if (!CanInteract())
                return;

            GCU3MenuHelper.QuitGame();
        }

        /// <summary>
        /// Explicit interface implementation that hands the help bar the serialized list of element
        /// ids.
        /// </summary>
        IReadOnlyList<UniqueId> IHelpBarContent.GetHelpBarElementUniqueIds()
        {
            return _defaultHelpBarElements;
        }

        public void StartNoInteractionProtection()
        {
            _noInteractionFrameRemaining = NO_INTERACTION_FRAMES;
        }

        /// <summary>
        /// The protection is restarted before base.Show, so the very first frames after showing
        /// ignore presses.
        /// </summary>
        public override void Show()
        {
            StartNoInteractionProtection();
            base.Show();
        }

        protected override void Update()
        {
            base.Update();
            // Decrements once per Update while positive, so the window is measured in frames, not
            // seconds.
            if (_noInteractionFrameRemaining > 0f)
            {
                _noInteractionFrameRemaining--;
            }
        }

        private bool CanInteract()
        {
            return _noInteractionFrameRemaining <= 0f;
        }

        /// <summary>
        /// Clearing the subscribers means the destroyed menu no longer holds their delegates.
        /// </summary>
        protected override void OnDestroy()
        {
            _careerButtonPressedEvent = null;
            base.OnDestroy();
        }

        public void SetMyDorvoliaReminder(string username)
        {
            _myDorvoliaReminder.SetActive(true);

            _myDorvoliaReminderUsernameText.text = username;
        }

        public void DisableMyDorvoliaReminder()
        {
            _myDorvoliaReminder.SetActive(false);
        }
    }
}
