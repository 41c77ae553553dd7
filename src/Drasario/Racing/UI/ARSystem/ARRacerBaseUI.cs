/*
 * Positions one UI element on screen over a world-space target. The owning ARViewComponent turns
 * the target's world position into normalized screen coordinates, which become the element's
 * anchors. SetupView, which caches the RectTransform and parks the element at anchors (-100,
 * -100), and SetTarget must both be called before UpdateRender does anything. UpdateRender then
 * re-anchors the element each time it runs. Distance to the camera is measured from the target,
 * and CompareTo orders elements farthest first.
 */
using Drasario.Common;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.UI.ARSystem
{
    public class ARRacerBaseUI : ARRacerBase, System.IComparable<ARRacerBaseUI>
    {
        private RectTransform _rect;
        private Transform _target;
        private ARViewComponent _arView;

        //--------------------------------------------------------------------------------

        #region Unity

        protected override void OnDestroy()
        {
            _rect = null;
            _target = null;
            _arView = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Measures straight-line distance in meters from the target to the current camera. It
        /// reads _target, so it expects SetTarget to have been given a transform.
        /// </summary>
        protected override Core.Distance ProcessDistance()
        {
            return Core.Distance.FromMeters(Vector3.Distance(_target.position, CurrentCameraTransform.position));
        }

        #endregion

        public void SetupView(ARViewComponent arView)
        {
            // A null view only logs a warning and is still stored, and UpdateRender then returns
            // early because of it.
            if (arView == null)
            {
                Logger.LogWarning(GetType().Name, "AR View is null Can't setup AR Component");
            }
            _arView = arView;
            // Caches the RectTransform that the private SetPosition writes to, so SetupView must
            // run before that overload is used.
            _rect = GetComponent<RectTransform>();
            // Anchors of (-100, -100) lie far outside the 0 to 1 screen range, which keeps the
            // element off-screen until the first UpdateRender.
            SetPosition(Vector2.one * -100);
        }

        public void SetTarget(Transform target)
        {
            if (target == null)
            {
                Logger.LogWarning(GetType().Name, "Target is null Can't setup AR Component");
            }
            _target = target;
        }

        public void UpdateRender()
        {
            // Does nothing until both the view and the target are set.
            if (_arView == null || _target == null)
            {
                return;
            }
            // The returned value is the screen position as fractions of width and height; a point
            // behind the camera comes back as (-1, -1), which is off-screen.
            Vector2 screenPos = _arView.WorldToScreenPointRelative(_target.position);
            SetPosition(screenPos);
        }

        private void SetPosition(Vector2 anchorPosition)
        {
            // Setting both anchors to the same point pins the element to that screen fraction, and
            // the inherited PositionOffset is applied from there in pixels.
            _rect.anchorMin = anchorPosition;
            _rect.anchorMax = anchorPosition;
            _rect.anchoredPosition = PositionOffset;
        }

        public void SetPositionZero(RectTransform rect)
        {
            SetPosition(rect, Vector3.zero);
        }

        public void SetPosition(RectTransform rect, Vector3 offset)
        {
            // Anchors the given rect at the center of its parent and offsets it by the given
            // amount.
            var anchorPosition = Vector2.one * .5f;
            rect.anchorMin = anchorPosition;
            rect.anchorMax = anchorPosition;
            rect.anchoredPosition = offset;
        }

        public int CompareTo(ARRacerBaseUI other)
        {
            // Returns -1 when this element is farther from the camera than the other, and 1
            // otherwise, including equal distances, so sorting places farther elements first.
            if (DistanceToCamera - other.DistanceToCamera > Core.Distance.Zero)
                return -1;
            else
                return 1;
        }
    }
}
