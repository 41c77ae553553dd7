/*
 * Moves a ScrollRect's content by changing its anchored position, either instantly or through a
 * timed coroutine shaped by TranslationParameters. The public TranslateTo, TranslateToNormalized
 * and TranslateBy overloads resolve a target anchored position along the principal scroll axis.
 * Animated moves go through StartTranslationCoroutine, which keeps at most one translation in
 * _translateCoroutine. When a translation completes, TranslationFinished subscribers are notified.
 * With auto scroll on, TranslateAuto then requests a move to the mirrored normalized position, so
 * the content alternates between a position and its mirror. A drag interrupts the running
 * translation, and after release auto scroll resumes once the velocity settles.
 */
using Drasario.Common;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI
{
    public class ScrollRectTranslator : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [SerializeField]
        private ScrollRect _scrollRect = null;

        [Tooltip( "If true, translate the content automatically when the scroll is Idle." )]
        [SerializeField]
        private bool _autoScroll = false;

        [SerializeField]
        private float _autoScrollDelay = 0.0f;

        [SerializeField]
        private TranslationParameters _translationParameters = null;

        private Coroutine _translateCoroutine = null;

        /// <summary>
        /// Adding first removes the same handler, so a delegate subscribed twice is still invoked
        /// only once per finished translation.
        /// </summary>
        public event Action TranslationFinished
        {
            add
            {
                _translationFinishedEvent -= value;
                _translationFinishedEvent += value;
            }
            remove
            {
                _translationFinishedEvent -= value;
            }
        }

        private event Action _translationFinishedEvent = null;

        public ScrollRect ScrollRect => _scrollRect;

        #region TranslateTo
        /// <summary>
        /// Converts a child RectTransform into a content offset. The item's position relative to
        /// the content is taken along the principal axis, using the content pivot on that axis. It
        /// is then negated to become the content's target anchored position on that axis.
        /// </summary>
        public void TranslateTo( RectTransform targetTransform, bool teleport = false )
        {
            if ( _scrollRect != null )
            {
                RectTransform.Axis scrollAxis = _scrollRect.GetPrincipalScrollAxis();
                RectTransform contentRectTransform = _scrollRect.content.GetComponent<RectTransform>();

                float pivot = scrollAxis == RectTransform.Axis.Horizontal ? contentRectTransform.pivot.x : contentRectTransform.pivot.y;

                Vector3 itemPositionRelativeToContent = _scrollRect.GetItemPositionRelativeToContent( targetTransform, scrollAxis, pivot );
                // Indexing the Vector3 with the axis enum works because Horizontal and Vertical
                // are 0 and 1, matching x and y.
                TranslateTo( -itemPositionRelativeToContent[(int)scrollAxis], teleport );
            }
        }

        public void TranslateToNormalized( Vector2 normalizedPosition )
        {
            if ( _scrollRect != null )
            {
                TranslateTo( -_scrollRect.ComputePositionFromNormalized( normalizedPosition, _scrollRect.GetPrincipalScrollAxis() ) );
            }
        }

        public void TranslateTo( Vector2 targetPosition, bool teleport = false )
        {
            if ( _scrollRect != null )
            {
                int scrollAxis = (int)_scrollRect.GetPrincipalScrollAxis();
                // Content no larger than the viewport along the axis is left untouched, in both
                // teleport and animated modes.
                if ( _scrollRect.content.rect.size[scrollAxis] > _scrollRect.viewport.rect.size[scrollAxis] )
                {
                    RectTransform contentRectTransform = _scrollRect.content.transform as RectTransform;
                    if ( teleport )
                    {
                        contentRectTransform.anchoredPosition = targetPosition;
                    }
                    else
                    {
                        StartTranslationCoroutine( contentRectTransform, targetPosition );
                    }
                }
            }
            else
            {
                Logger.LogError( GetType().ToString(), "Could not find scroll Rect." );
            }
        }

        public void TranslateTo( float targetAxisPosition, bool teleport = false )
        {
            if ( _scrollRect != null )
            {
                int scrollAxis = (int)_scrollRect.GetPrincipalScrollAxis();
                RectTransform contentRectTransform = _scrollRect.content.transform as RectTransform;
                // Starts from the current anchored position and replaces only the scroll-axis
                // component, so the cross axis is preserved.
                Vector2 targetWorldPosition = contentRectTransform.anchoredPosition;

                targetWorldPosition[scrollAxis] = targetAxisPosition;

                // Only the animated branch checks that content exceeds the viewport.
                if ( teleport )
                {
                    contentRectTransform.anchoredPosition = targetWorldPosition;
                }
                else if ( _scrollRect.content.rect.size[scrollAxis] > _scrollRect.viewport.rect.size[scrollAxis] )
                {
                    StartTranslationCoroutine( contentRectTransform, targetWorldPosition );
                }
            }
            else
            {
                Logger.LogError( GetType().ToString(), "Could not find scroll Rect." );
            }
        }

        public void TranslateBy( float deltaPosition )
        {
            if ( _scrollRect != null )
            {
                RectTransform contentRectTransform = _scrollRect.content.transform as RectTransform;

                int scrollAxis = (int)_scrollRect.GetPrincipalScrollAxis();

                // Always requests an animated move. Example: an anchored y of -120 and a delta of
                // 40 on a vertical scroll give a target of -80.
                float targetPosition = contentRectTransform.anchoredPosition[scrollAxis] + deltaPosition;

                TranslateTo( targetPosition, false );
            }
        }

        public void TranslateBy( Vector2 deltaPosition, bool teleport = false )
        {
            if ( _scrollRect != null )
            {
                Vector2 targetPosition = ( _scrollRect.content.transform as RectTransform ).anchoredPosition + deltaPosition;
                TranslateTo( targetPosition, teleport );
            }
        }

        public void TranslateAuto()
        {
            // Mirrors the normalized position, e.g. (0, 1) at the top-left becomes (1, 0). The
            // result goes through TranslateToNormalized as an animated move.
            Vector2 targetNormalizedPosition = Vector2.one - _scrollRect.normalizedPosition;
            TranslateToNormalized( targetNormalizedPosition );
        }
        #endregion TranslateTo

        #region MonoBehaviour
        protected virtual void OnEnable()
        {
            if ( _autoScroll )
            {
                // Auto scroll begins only after _autoScrollDelay seconds, on each enable.
                StartCoroutine( WaitAutoScroll() );
            }
        }

        protected virtual void OnDisable()
        {
            // Clearing the handle before StopAllCoroutines leaves _translateCoroutine empty, so
            // the next StartTranslationCoroutine starts without a stale handle.
            StopTranslationCoroutine();
            StopAllCoroutines();
        }

        protected virtual void OnDestroy()
        {
            StopTranslationCoroutine();
            StopAllCoroutines();
            _translationFinishedEvent = null;
        }
        #endregion MonoBehaviour

        #region ITranslations
        private void StopTranslationCoroutine()
        {
            if ( _translateCoroutine != null )
            {
                StopCoroutine( _translateCoroutine );
                _translateCoroutine = null;
            }
        }
        #endregion ITranslations
        #region IDragHandler

        public void OnBeginDrag( PointerEventData eventData )
        {
            // A user drag cancels any running translation so the coroutine does not keep writing
            // the content position during the drag.
            StopTranslationCoroutine();
        }

        public void OnDrag( PointerEventData eventData )
        {

        }

        public void OnEndDrag( PointerEventData eventData )
        {
            if ( _autoScroll )
            {
                // Waits for inertia to settle before resuming auto scroll. Each drag end starts a
                // separate waiting coroutine.
                StartCoroutine( WaitForScrollStop() );
            }
        }
        #endregion IDragHandler
        #region TranslationIEnumerator
        private void OnTranslationFinished()
        {
            _translationFinishedEvent?.Invoke();

            if ( _autoScroll )
            {
                TranslateAuto();
            }
        }

        private IEnumerator WaitForScrollStop()
        {
            if ( _scrollRect != null )
            {
                int scrollAxis = (int)_scrollRect.GetPrincipalScrollAxis();
                // Polls once per frame while the axis velocity is above 0.01. A negative velocity
                // is below that threshold, so the wait ends at once.
                while ( _scrollRect.velocity[scrollAxis] > 0.01f )
                {
                    yield return new WaitForEndOfFrame();
                }

                TranslateAuto();
            }

            yield return null;
        }

        /// <summary>
        /// Animates anchoredPosition from its current value to targetPosition. A transform already
        /// at the target only fires the callback. Otherwise it waits delayDuration seconds of
        /// scaled time, then snaps if duration is zero or less. Else it interpolates over duration,
        /// optionally remapped by curve, then snaps exactly to the target and fires the callback.
        /// </summary>
        private static IEnumerator TranslateAnchoredPositionCoroutine( RectTransform transform, Vector2 targetPosition, float duration, Action finishCallback = null, AnimationCurve curve = null, float delayDuration = 0.0f )
        {
            if ( transform.anchoredPosition == targetPosition )
            {
                finishCallback?.Invoke();
                yield break;
            }

            for ( float delayTimer = 0.0f; delayTimer < delayDuration; delayTimer += Time.deltaTime )
            {
                yield return null;
            }

            if ( duration <= 0.0f )
            {
                transform.anchoredPosition = targetPosition;
                finishCallback?.Invoke();
                yield break;
            }

            Vector3 startPosition = transform.anchoredPosition;
            float timer = 0.0f;
            // Example: duration 0.5 gives invDuration 2, so at timer 0.25 the raw progress is 0.5,
            // the midpoint before any curve remapping.
            float invDuration = 1.0f / duration;

            while ( timer < duration )
            {
                float regularTimer = timer * invDuration;

                if ( curve != null && curve.length > 0 )
                {
                    regularTimer = curve.Evaluate( regularTimer );
                }

                // Vector2.Lerp clamps its factor to 0..1, so curve values outside that range hold
                // the content at the start or at the target.
                transform.anchoredPosition = Vector2.Lerp( startPosition, targetPosition, regularTimer );
                yield return null;

                // Time advances after the yield, so the first frame draws progress 0 and the last
                // drawn frame can stop short. The assignment after the loop lands it exactly.
                timer += Time.deltaTime;
            }

            transform.anchoredPosition = targetPosition;

            finishCallback?.Invoke();

            yield return null;
        }

        private void StartTranslationCoroutine( RectTransform scrollRectTransform, Vector2 targetPosition )
        {
            // Duration comes from the straight-line distance between current and target anchored
            // positions, as mapped by TranslationParameters.GetDuration.
            float distance = Vector2.Distance( scrollRectTransform.anchoredPosition, targetPosition );

            StopTranslationCoroutine();
            _translateCoroutine = StartCoroutine( TranslateAnchoredPositionCoroutine( scrollRectTransform, targetPosition, _translationParameters.GetDuration( distance ), OnTranslationFinished, _translationParameters.Curve, _translationParameters.Delay ) );
        }

        private IEnumerator WaitAutoScroll()
        {
            yield return new WaitForSeconds( _autoScrollDelay );

            TranslateAuto();
        }
        #endregion TranslationIEnumerator
    }
}
