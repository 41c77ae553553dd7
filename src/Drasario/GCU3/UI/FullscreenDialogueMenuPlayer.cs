/*
 * Loads the fullscreen dialogue menu through its menu loader and plays queued scripts on it.
 * PlayDialogue stores the script, requests the menu to show and plays it once an instance exists.
 * When the menu is hidden, the pending script is cleared and DialogueFinished is raised; a
 * listener may queue another script, which keeps the menu attached, otherwise it is detached and
 * hidden.
 */
#nullable enable

using System;
using Drasario.Core;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Catalogs;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.UI.FullscreenDialogue;
using Drasario.GCU3.Catalogs;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;

namespace Drasario.GCU3.UI
{
    public class FullscreenDialogueMenuPlayer : IMenuPlayer<FullscreenDialogueMenu>, IFullScreenMenu
    {
        private FullScreenDialogueScript? _pendingScript;
        private FullscreenDialogueMenu? _dialogueMenu;
        private Action? _dialogueFinishedEvent;

        /// <summary>
        /// Removing before adding keeps a handler from being registered twice.
        /// </summary>
        public event Action? DialogueFinished
        {
            add
            {
                _dialogueFinishedEvent -= value;
                _dialogueFinishedEvent += value;
            }
            remove
            {
                _dialogueFinishedEvent -= value;
            }
        }

        public FullscreenDialogueMenuPlayer(in AssetReference assetRef) : base(assetRef, SimpleWaiterDisplayMode.Invisible)
        {
        }

        private void OnMenuHidden()
        {
            // The script played is done; a listener may queue the next one.
            _pendingScript = null;
            // A listener calling PlayDialogue here sets a new pending script before the check
            // below.
            _dialogueFinishedEvent?.Invoke();

            // A script queued by a listener keeps the menu plugged so it can be played; otherwise
            // it is detached and hidden.
            if (_pendingScript == null)
            {
                UnplugAndHideMenu();
            }
        }

        public override void Delete()
        {
            _pendingScript = null;

            if (_dialogueMenu != null)
            {
                ((IMenu)_dialogueMenu).MenuHidden -= OnMenuHidden;
                _dialogueMenu = null;
            }

            _dialogueFinishedEvent = null;

            base.Delete();
        }

        public void PlayDialogue(FullScreenDialogueScript script)
        {
            // If no menu instance is available yet, nothing is played at this point; the script
            // stays pending.
            _pendingScript = script;
            MenuLoader.RequestShow();

            PlayMenuIfNeeded();
        }

        private void UnplugAndHideMenu()
        {
            if (_dialogueMenu != null)
            {
                ((IMenu)_dialogueMenu).MenuHidden -= OnMenuHidden;

                FullscreenDialogueMenu menu = _dialogueMenu;
                _dialogueMenu = null;

                ((IMenu)menu).Hide();
            }
        }

        protected override void PlayMenuIfNeeded()
        {
            FullscreenDialogueMenu? menu = MenuLoader.MenuInstance;
            if (_pendingScript != null && menu != null)
            {
                _dialogueMenu = menu;
                ((IMenu)_dialogueMenu).MenuHidden += OnMenuHidden;

                menu.Display(_pendingScript);
            }
        }
    }
}
