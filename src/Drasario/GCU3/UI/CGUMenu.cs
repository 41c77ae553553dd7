/*
 * Shows the CGU text in a vertical scroll view and records through the save system that it was
 * displayed. Start loads the text from CGUFileTools. When there is none, Start saves the flag and
 * hides at once; otherwise the yes button saves the flag and hides. UpdatePlayerInput drives
 * scrolling, stepping the position toward the top or the bottom. Button presses are ignored for a
 * few frames after Show and while a save is running.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.CoreUI;
using Drasario.Game.Save;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class CGUMenu : IEdgeBarsMenu<CGUMenuContext>, IToggleableUI
    {
        /// <summary>
        /// Counted down once per Update after Show; the yes button is ignored until it reaches
        /// zero.
        /// </summary>
        private const int NO_INTERACTION_FRAMES = 5;

        [Header( "UI Elements" )]
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private TextMeshProUGUI _text;

        [Header( "Animation settings" )]
        [SerializeField][Range( 0.0f, 1.0f )] private float _animationSpeed = 0.5f;
        
        /// <summary>
        /// Normalized vertical scroll position, where 1 is the top of the ScrollRect and 0 the
        /// bottom.
        /// </summary>
        private float _currentAnimationValue = 1f;
        private float _targetAnimationValue;

        private static string CGU_TEXT_FILE_PATH_PREFIX = "CGUTexts/CGUText-";

        private float _noInteractionFrameRemaining;
        private bool _isInteracting;

        [Preserve]
        public async void OnYesButtonPressed()
        {
            if ( !CanInteract() )
            {
                return;
            }

            // Blocks repeated presses while the save is awaited; it is cleared only after Hide.
            _isInteracting = true;

            await SaveInDisplayedElements();
            Hide();
            _isInteracting = false;
        }

        protected override async void Start()
        {
            base.Start();
            if ( _scrollRect == null )
            {
                _scrollRect = GetComponent<ScrollRect>();
                if( _scrollRect == null )
                {
                    IDrasarioLogger.LogError<CoreUITags>( "No ScrollRect component found on CGU UI: it's required for component to work." );
                    // Disabling the component keeps Update and the animation away from the missing
                    // ScrollRect.
                    enabled = false;
                    return;
                }
            }
            _scrollRect.horizontal = false;

            var cguText = CGUFileTools.GetCGUText();

            // Only an empty result skips the menu; the localization warning text from CGUFileTools
            // is displayed like normal content.
            if ( cguText == string.Empty )
            {
                await SaveInDisplayedElements();
                Hide();
                IDrasarioLogger.LogWarning<Core.CoreTags.Localizations>( "Could not load CGUs in CGUMenu" );
                return;
            }

            _text.text = cguText;
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Each enable starts at the top, with the target set to the bottom.
            _targetAnimationValue = 0.0f;
            _currentAnimationValue = 1.0f;
            if( _scrollRect != null )
            {
                _scrollRect.verticalNormalizedPosition = _currentAnimationValue;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _scrollRect = null;
        }

        protected override void Update()
        {
            base.Update();

            if( _noInteractionFrameRemaining > 0 )
            {
                _noInteractionFrameRemaining--;
            }
        }

        public void Initialise( string cguText )
        {
            _text.text = cguText;
        }

        public override void Show()
        {
            // Reset before base.Show so the delay covers the first frames of every showing.
            _noInteractionFrameRemaining = NO_INTERACTION_FRAMES;
            base.Show();
        }

        public void UpdatePlayerInput( float targetDirection )
        {
            _targetAnimationValue = targetDirection;
            TryUpdateAnimation();
        }

        /// <summary>
        /// Sets the displayed flag before saving so the written data includes it.
        /// </summary>
        private async Task SaveInDisplayedElements()
        {
            var saveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3DisplayedElementsSaveModule>();
            saveModule.DisplayedElementsSaveData.CGUDisplayed = true;
            await saveModule.TrySave();
        }

        private bool CanInteract()
        {
            return _noInteractionFrameRemaining <= 0 && !_isInteracting;
        }

        /// <summary>
        /// Takes one step per call, starting from the ScrollRect's actual position, so manual
        /// dragging is kept. Targets above 0.5 scroll up and all others scroll down, by
        /// unscaledDeltaTime * _animationSpeed; at speed 0.5 and a 0.016 s frame that is 0.008. The
        /// step is clamped to the target, and false is returned once the target is reached.
        /// </summary>
        private bool TryUpdateAnimation()
        {
            bool shouldContinueAnimation = true;
            _currentAnimationValue = _scrollRect.verticalNormalizedPosition;
            if ( _targetAnimationValue > 0.5f )
            {
                // Unscaled time keeps the step independent of Time.timeScale.
                _currentAnimationValue += Time.unscaledDeltaTime * _animationSpeed;
                if ( _currentAnimationValue > _targetAnimationValue )
                {
                    _currentAnimationValue = _targetAnimationValue;
                    shouldContinueAnimation = false;
                }
            }
            else
            {
                _currentAnimationValue -= Time.unscaledDeltaTime * _animationSpeed;
                if ( _currentAnimationValue < _targetAnimationValue )
                {
                    _currentAnimationValue = _targetAnimationValue;
                    shouldContinueAnimation = false;
                }
            }

            _scrollRect.verticalNormalizedPosition = _currentAnimationValue;
            return shouldContinueAnimation;
        }
    }
}
