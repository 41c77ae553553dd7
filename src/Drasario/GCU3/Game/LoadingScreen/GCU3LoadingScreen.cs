/*
 * Drives a loading screen view: Init stores the game mode data, hides the view, fills in the title
 * and a random tip, and restarts the progression timeline. ShowAsync and HideAsync fade a canvas
 * group, and each frame Update advances the timeline from unscaled loading time through the chosen
 * handler. That handler supplies both the title and the progression, so without one the title
 * stays as authored and the timeline stays at its start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.CoreUI.LoadingScreen;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.GCU3.GameModes;
using UnityEngine;
using TMPro;
using UnityEngine.Playables;

namespace Drasario.GCU3.Game.LoadingScreen
{
    /// <summary>
    /// Custom loading screen handling fading, title, loading tips and progression.
    /// </summary>
    public sealed class GCU3LoadingScreen : MonoBehaviour, ILoadingScreen
    {
        [Tooltip("Fade In of the loading screen once instantiated")]
        [SerializeField] private float _fadeInDuration = .5f;
        [Tooltip("Fade Out of the loading screen once loading is over")]
        [SerializeField] private float _fadeOutDuration = .5f;
        [Header("Fading")]
        [Tooltip("Canvas group handling the fade")]
        [SerializeField] private CanvasGroup _fadingGroup = null;

        [Tooltip("Setup the progression")]
        [SerializeField] private GCU3LoadingScreenProgression _progression = new GCU3LoadingScreenProgression();

        [Tooltip("The title will be displayed in that text")]
        [SerializeField] private TextMeshProUGUI _titleText = null;

        [Header("Loading Tips")] 
        [Tooltip("The screen will draft loading tips randomly from any of these banks")] 
        [SerializeField] private List<GCU3LoadingTipsBank> _loadingTipsBanks = new List<GCU3LoadingTipsBank>();

        [Tooltip("Drafted loading tip will be displayed in that text")]
        [SerializeField] private TextMeshProUGUI _loadingTipText = null;

        /// <summary>
        /// Serialized by reference so the inspector can hold any handler implementation, such as
        /// the race, car dealer or default one.
        /// </summary>
        [Tooltip("Handler that will help fill title and progression")]
        [SerializeReference, SerializeReferenceDropdown]
        private IGCU3LoadingHandler _specializedHandler = null;

        protected IGameModeData _gameModeData = null;
        /// <summary>
        /// Seconds of unscaled time since Init; it is reset there, so each reuse starts progression
        /// at zero.
        /// </summary>
        private float _loadingTime;
        
        public Task Init(IGameModeData gameModeData)
        {
            _gameModeData = gameModeData;
             
            // Alpha starts at 0 so the view stays hidden until ShowAsync fades it in.
            SetAlpha(0f);
            UpdateTitle();
            UpdateLoadingTips();
            _loadingTime = 0;
            _progression?.Start();

            return Task.CompletedTask;
        }

        public IEnumerator ShowAsync()
        {
            // Fade time scales with the distance left: with a 0.5 s fade and alpha already at 0.4,
            // showing takes 0.3 s. Without a canvas group the start is taken as 1, so the duration
            // is 0 and nothing waits.
            float startRatio = _fadingGroup?.alpha ?? 1f;
            yield return Fade(startRatio, 1f, (1f - startRatio) * _fadeInDuration);
        }

        public IEnumerator HideAsync()
        {
            // Hiding likewise takes alpha times the fade-out duration, and a missing group gives 0
            // and ends at once.
            float startRatio = _fadingGroup?.alpha ?? 0f;
            yield return Fade(startRatio, 0f, startRatio * _fadeOutDuration);
        }

        private void OnDestroy()
        {
            _gameModeData = null;
        }

        private void Update()
        {
            // Unscaled time keeps progression moving even when the game's time scale is 0 during
            // loading.
            _loadingTime += Time.unscaledDeltaTime;
            if (_progression != null && _specializedHandler != null)
            {
                _progression.SetProgress(_specializedHandler.ComputeNormalizedProgression(_loadingTime));
            }
        }

        private IEnumerator Fade(float startRatio, float endRatio, float duration) 
        {
            // A zero duration skips the loop, and the SetAlpha after it applies the end value
            // exactly, since the last lerp step stays short of it.
            for (float timer = 0; timer < duration; timer += Time.unscaledDeltaTime) 
            {
                yield return null; //Necessary to not freeze Unity on high drawn duration
                float fadingRatio = Mathf.Lerp(startRatio, endRatio, timer / duration);

                SetAlpha(fadingRatio);
            }

            SetAlpha(endRatio);
        }

        private void SetAlpha(float alpha)
        {
            if (_fadingGroup != null)
            {
                _fadingGroup.alpha = alpha;
            }
        }

        private void UpdateTitle()
        {
            if (_titleText != null)
            {
                string title = _specializedHandler?.ComputeTitle(_gameModeData);
                // A null title leaves the text as authored, while an empty string clears it.
                if (title != null)
                {
                    _titleText.text = title;
                }
            }
        }
        
        private void UpdateLoadingTips()
        {
            if (_loadingTipText == null)
            {
                return;
            }

            // An exception from a tip bank is logged and its message is shown as the tip, rather
            // than breaking Init.
            try
            {
                LocalizedString loadingTip = ChoseRandomTip();
                if (loadingTip != null)
                {
                    _loadingTipText.text = loadingTip.Text;
                }
            }
            catch (Exception exception)
            {
                IDrasarioLogger.LogError<GCU3Tags.Loading>($"An exception occured when trying to draft a random loading tip, please check it out. Exception : {exception}", this);
                _loadingTipText.text = exception.Message;
            }
        }
        
        private LocalizedString ChoseRandomTip()
        {
            int rand = UnityEngine.Random.Range(0, _loadingTipsBanks.Count);
            if (_loadingTipsBanks == null || _loadingTipsBanks.Count == 0)
            {
                return null;
            }

            // A bank is picked uniformly, then a tip within it, so each bank has equal odds
            // whatever its size; an empty bank yields null and leaves the text unchanged.
            return _loadingTipsBanks[rand].GetRandomTip();
        }
    }
}
