/*
 * Fading component for overlay elements that hides the element instantly whenever its target
 * changes and forwards the element's fade-in start to an inspector UnityEvent. It hooks both
 * events in Init and unhooks them on destroy.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Game.UI.ARSystem {
    public class AROverlayFadingComponent : ARFadingComponent {
        [SerializeField]
        private UnityEvent _onFadeInStarted = new UnityEvent();

        private AROverlayElement _overlayElement = null;

        private void OnTargetChanged(Transform target) {
            // FadeOut also clears the element's external wish to be visible, so after a retarget
            // the element stays hidden until someone calls FadeIn again.
            Element.FadeOut(0f);
        }

        private void OnFadeInStarted() {
            if (_onFadeInStarted != null) {
                _onFadeInStarted.Invoke();
            }
        }

        public override void Init(IARElement element) {
            base.Init(element);

            // Expects an AROverlayElement; the subscription below uses the cast result directly.
            _overlayElement = element as AROverlayElement;
            _overlayElement.TargetChanged += OnTargetChanged;
            _overlayElement.FadeInStarted += OnFadeInStarted;
        }

        protected override void OnDestroy() {
            // Null when Init never ran, in which case there is nothing to unsubscribe.
            if (_overlayElement != null) {
                _overlayElement.TargetChanged -= OnTargetChanged;
                _overlayElement.FadeInStarted -= OnFadeInStarted;

                _overlayElement = null;
            }

            base.OnDestroy();
        }
    }
}
