/*
 * Plays a claim animation with a message and lets the player dismiss it once an OK delay has
 * passed. Show(text) sets the text, shows the menu and starts the timeline. Update unlocks OK
 * after 0.8 seconds of Time.time and refreshes the help and top bars, which then list the okay
 * elements. Pressing the invisible button after that skips any remaining animation, then hides.
 */
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.CoreUI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public sealed class StoreContentItemClaimMenu : IRefreshableEdgeBarsMenu<StoreContentItemClaimMenuContext>, IToggleableUI
    {
        /// <summary>
        /// Seconds of scaled game time: a menu shown at Time.time 10 unlocks OK at 10.8.
        /// </summary>
        private const float OK_BUTTON_DISPLAY_DELAY = 0.8f;

        [SerializeField][UniqueIdLinker( typeof( HelpBarElement ) )]
        private List<UniqueId> _okayHelpBarElements = new List<UniqueId>();

        [Header( "StoreContentItemClaim" )]
        [SerializeField] private TextMeshProUGUI _textMeshPro;
        [SerializeField] private PlayableDirector _director;

        private bool _animationFinished = false;
        private bool _okAvailable = false;
        private float _okTime;

        private void OnTimelineStopped( PlayableDirector playerDirector )
        {
            if ( _director != null )
            {
                _director.stopped -= OnTimelineStopped;
            }
            _animationFinished = true;
            RequestHelpBarRefresh();
            RequestTopBarRefresh();
        }

        [Preserve]
        public void OnInvisibleButtonPressed()
        {
            if ( !_okAvailable ) return;

            if ( !_animationFinished && _director != null )
            {
                // Unsubscribing first keeps the handler from running twice if the jump to the end
                // stops the director; it is then called directly.
                _director.stopped -= OnTimelineStopped;
                // Evaluating at the end time applies the last timeline frame, so the skipped
                // animation ends in its final state.
                _director.time = _director.duration;
                _director.Evaluate();
                OnTimelineStopped( _director );
            }

            Hide();
        }

        public void Show( string text )
        {
            _animationFinished = false;
            _okAvailable = false;
            _okTime = Time.time + OK_BUTTON_DISPLAY_DELAY;

            _textMeshPro.text = text;

            Show();
            _director.stopped += OnTimelineStopped;
            _director.Play();
            
        }

        private void Update()
        {
            if ( !_okAvailable && Time.time >= _okTime )
            {
                _okAvailable = true;
                RequestHelpBarRefresh();
                RequestTopBarRefresh();
            }
        }

        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            if ( !_okAvailable )
            {
                // A new empty list keeps the okay prompt off the help bar until the delay has
                // passed.
                return new List<UniqueId>();
            }

            return _okayHelpBarElements;
        }
        protected override void OnDestroy()
        {
            if ( _director != null )
            {
                // Removes the handler so the director does not call into a destroyed menu.
                _director.stopped -= OnTimelineStopped;
            }

            base.OnDestroy();
        }
    }
}
