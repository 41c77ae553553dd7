/*
 * Wraps a loaded BlackFadeMenu so callers can show and hide the black overlay and listen for the
 * end of its fade-in. ShowMenu asks the loader to show, then hooks and shows the instance if one
 * is already available. HideMenu unhooks it and starts its fade-out. The menu's FadeInFinished is
 * re-raised as this player's own event, with the same guard against duplicate subscribers.
 */
using System;
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine.AddressableAssets;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public class BlackFadeMenuPlayer : IMenuPlayer<BlackFadeMenu>
    {
        private BlackFadeMenu _blackFadeMenu;

        private Action _fadeInFinishedEvent;
        public event Action FadeInFinished {
            add {
                _fadeInFinishedEvent -= value;
                _fadeInFinishedEvent += value;
            }
            remove {
                _fadeInFinishedEvent -= value;
            }
        }

        public BlackFadeMenuPlayer( in AssetReference assetRef ) : base( assetRef )
        {
            
        }
        
        public override void Delete()
        {
            if ( _blackFadeMenu != null )
            {
                // Forgetting the reference makes later HideMenu calls do nothing.
                _blackFadeMenu = null;
            }
            
            base.Delete();
        }
        
        public void ShowMenu()
        {
            MenuLoader.RequestShow();
            // Does nothing when the loader has no instance yet.
            PlayMenuIfNeeded();
        }

        public void HideMenu()
        {
            if ( _blackFadeMenu != null )
            {
                var blackFadeMenu = _blackFadeMenu;
                // The field is cleared first so a second HideMenu call does nothing. Unsubscribing
                // stops a late fade-in from reaching this player's listeners.
                _blackFadeMenu = null;
                blackFadeMenu.FadeInFinished -= OnBlackFadeFinished;
                blackFadeMenu.StartHide();
            }
        }

        protected override void PlayMenuIfNeeded()
        {
            BlackFadeMenu blackFadeMenu = MenuLoader.MenuInstance;
            if ( blackFadeMenu != null )
            {
                _blackFadeMenu = blackFadeMenu;
                // The menu's add accessor removes before adding, so calling this again does not
                // double the forwarding.
                _blackFadeMenu.FadeInFinished += OnBlackFadeFinished;
                blackFadeMenu.Show();
            }
        }

        private void OnBlackFadeFinished()
        {
            _fadeInFinishedEvent?.Invoke();
        }
    }
}
