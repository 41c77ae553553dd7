/*
 * Loads the credits menu from an addressable asset and shows it. When the menu reports it was
 * hidden, this raises CreditsFinished. On the first CreditsWatched signal it stores a save flag
 * and plays a localized notification and a sound. PlayCredits asks the loader to show the menu,
 * then attaches handlers to the loaded instance. Delete and UnplugAndHideMenu detach the hidden
 * handler before dropping the menu reference.
 */
using Drasario.Common;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.CoreUI;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.GCU3.Game.Credits
{
    public class CreditsMenuPlayer : Drasario.CoreUI.IMenuPlayer<CreditsMenu>
    {
        /// <summary>
        /// If this key is missing from the localization catalog, the save flag is still written but
        /// no notification or sound plays.
        /// </summary>
        private static string CREDITS_FULLY_WATCHED_LOCALIZATION_KEY = "PLAYER_YAY_TRUCK_UNLOCK";

        private CreditsMenu _creditsMenu;

        private Action _creditsFinishedEvent;
        public event Action CreditsFinished
        {
            add
            {
                // Removing the handler before adding it keeps it from being subscribed twice, so
                // each handler runs once per finish however often it is added.
                _creditsFinishedEvent -= value;

                _creditsFinishedEvent += value;
            }
            remove
            {
                _creditsFinishedEvent -= value;
            }
        }

        public CreditsMenuPlayer(in AssetReference assetRef) : base(assetRef, SimpleWaiterDisplayMode.Invisible) { }

        private void OnMenuHidden()
        {
            _creditsFinishedEvent?.Invoke();
        }

        /// <summary>
        /// Runs fire-and-forget from the menu's CreditsWatched event. The flag is set before the
        /// save is awaited, so a second call made during the save sees it as true and does nothing.
        /// </summary>
        private async void OnCreditsWatched()
        {
            GCU3DisplayedElementsSaveModule displayedElementsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>();

            if(!displayedElementsSaveModule.DisplayedElementsSaveData.AreCreditsFullyDisplayed)
            {
                displayedElementsSaveModule.DisplayedElementsSaveData.AreCreditsFullyDisplayed = true;

                await displayedElementsSaveModule.TrySave();

                var localizationCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<LocalizationCatalog>();
                if(localizationCatalog.HasString(CREDITS_FULLY_WATCHED_LOCALIZATION_KEY))
                {
                    CharacterCatalog characterCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<CharacterCatalog>();
                    // The first character description is the speaker of the notification, so the
                    // method logs and stops if there is none. The save has already been written by
                    // this point.
                    if(characterCatalog == null || characterCatalog.Data == null || characterCatalog.Data.Descriptions == null || characterCatalog.Data.Descriptions.Count == 0)
                    {
                        IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no CharacterCatalog ! Please investigate.");
                        return;
                    }

                    var characterDescription = characterCatalog.Data.Descriptions[0];

                    string localizedString = localizationCatalog.GetString(CREDITS_FULLY_WATCHED_LOCALIZATION_KEY);
                    BaseSceneSingleton<CommonMenusManager, SingletonNotAutoCreatable>.Instance.NotificationDialogueMenuPlayer.PlayDialogues(new NotificationDialogueRuntimeInfos(localizedString, characterDescription.UniqueId));
                    BaseSceneSingleton<UISoundManagerFMOD, SingletonNotAutoCreatable>.Instance?.PlayUIAction(UISoundAction.UI_CREDITS_FULLY_VIEWED);
                }
            }
        }

        /// <summary>
        /// Detaches the hidden handler and clears all finish subscribers before running the base
        /// cleanup.
        /// </summary>
        public override void Delete()
        {
            if(_creditsMenu != null)
            {
                _creditsMenu.MenuHidden -= OnMenuHidden;
                _creditsMenu = null;
            }

            _creditsFinishedEvent = null;

            base.Delete();
        }

        public void PlayCredits()
        {
            MenuLoader.RequestShow();

            // Shows the menu right away only if the loader already holds an instance; otherwise
            // nothing happens here.
            PlayMenuIfNeeded();
        }

        /// <summary>
        /// The hidden handler is detached before Hide, so hiding the menu this way does not raise
        /// CreditsFinished.
        /// </summary>
        private void UnplugAndHideMenu()
        {
            if(_creditsMenu != null)
            {
                _creditsMenu.MenuHidden -= OnMenuHidden;
                CreditsMenu creditsMenuToHide = _creditsMenu;

                _creditsMenu = null;
                creditsMenuToHide.Hide();
            }
        }

        protected override void PlayMenuIfNeeded()
        {
            CreditsMenu loadedMenu = MenuLoader.MenuInstance;

            if(loadedMenu != null)
            {
                _creditsMenu = loadedMenu;
                _creditsMenu.MenuHidden += OnMenuHidden;
                _creditsMenu.CreditsWatched += OnCreditsWatched;

                loadedMenu.Show();
            }
        }
    }
}
