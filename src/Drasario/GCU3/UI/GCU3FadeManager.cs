using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Core.UI.Tools;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Reference-counted screen fade: the first request fades in, and the fade-out starts only once
    /// the last requester is removed.
    /// </summary>
    public sealed class GCU3FadeManager : IGenericManager<GCU3FadeManager>, ICanvasActivationElement
    {
        [SerializeField] private CanvasGroupFader _fader = default;

        private Preventer<object> _faderRequesters;
        private bool _isFading;
        private int _fadeVersion;

        /// <inheritdoc/>
        public event Action<ICanvasActivationElement, bool> ElementActivationChanged
        {
            add
            {
                // Prevent duplicate subscription
                _elementActivationChangedEvent -= value;

                _elementActivationChangedEvent += value;
            }
            remove
            {
                _elementActivationChangedEvent -= value;
            }
        }

        /// <summary>
        /// Indicates if a fading is in progress or not.
        /// </summary>
        public bool IsFading => _isFading;

        private Action<ICanvasActivationElement, bool> _elementActivationChangedEvent;

        protected override void Start()
        {
            base.Start();
            // Reports the element inactive at start so listeners begin from a known state.
            _elementActivationChangedEvent?.Invoke(this, false);
        }

        protected override void OnDestroy()
        {
            _elementActivationChangedEvent = null;
            if (_faderRequesters != null)
            {
                ((IPreventer<object>)_faderRequesters).Delete();
                _faderRequesters = null;
            }

            base.OnDestroy();
        }

        protected override void Awake()
        {
            base.Awake();
            _faderRequesters = new Preventer<object>();
        }

        /// <summary>
        /// Register a new fade request.
        /// </summary>
        /// <param name="requester">Object that is requesting the fader.</param>
        /// <param name="durationIfFade">Duration of the fade if there wasn't any other fade request.</param>
        /// <returns>Informs that the action ended and the result of the fade.</returns>
        public Task RegisterFaderRequest(object requester, float durationIfFade = 1)
        {
            bool faderWasEmpty = ((IPreventer<object>)_faderRequesters).IsEmpty();

            _faderRequesters.Add(requester);
            _elementActivationChangedEvent?.Invoke(this, true);

            if (faderWasEmpty)
            {
                _isFading = true;
                int fadeVersion = ++_fadeVersion;
                // Only the first requester triggers a fade; later ones get an already completed
                // task and the screen just stays covered.
                Task fadeInTask = _fader.FadeIn(durationIfFade);
                fadeInTask.ContinueWith((completedTask) =>
                {
                    if (fadeVersion == _fadeVersion)
                    {
                        _isFading = false;
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
                return fadeInTask;
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unregister a fade request.
        /// </summary>
        /// <param name="requester">Object that is unrequesting the fader.</param>
        /// <param name="durationIfFade">Duration of the fade if there are no other fade requests.</param>
        /// <returns>Informs that the action ended and the result of the fade.</returns>
        public Task UnregisterFaderRequest(object requester, float durationIfFade = 1)
        {
            bool faderWasNotEmpty = !((IPreventer<object>)_faderRequesters).IsEmpty();

            _faderRequesters.Remove(requester);

            // Fades out only on the change from non-empty to empty, so removing an unknown
            // requester from an empty set does nothing.
            if (faderWasNotEmpty && ((IPreventer<object>)_faderRequesters).IsEmpty())
            {
                _isFading = true;
                int fadeVersion = ++_fadeVersion;
                _elementActivationChangedEvent?.Invoke(this, true);

                Task<CanvasGroupFader.FadeResult> fadeTask = _fader.FadeOut(durationIfFade);
                fadeTask.ContinueWith((completedTask) =>
                {
                    if (fadeVersion == _fadeVersion)
                    {
                        _isFading = false;
                    }

                    // Deactivation is reported only when the fade-out succeeds; a canceled or
                    // faulted fade leaves the element reported active.
                    if (completedTask.IsCompletedSuccessfully)
                    {
                        _elementActivationChangedEvent?.Invoke(this, false);
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
                return fadeTask;
            }

            return Task.CompletedTask;
        }
    }
}
