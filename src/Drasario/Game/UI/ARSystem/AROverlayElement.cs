/*
 * AR element pinned to a world transform, optionally shifted by an offset in the target's parent
 * space. The overlay calls WorldToScreenAnchorPosition and SetAnchorPosition to place it,
 * IsVisible to decide whether to show it, and CompareTo to order elements by camera distance.
 * InitializeARElement adopts a caller's UI rect and registers the IARComponents found on it.
 * TargetChanged fires on every SetTarget so listeners can react to retargeting.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    using Camera = UnityEngine.Camera;

    public class AROverlayElement : IARElement, IComparable<AROverlayElement> {
        private Vector3 _targetOffset = Vector3.zero;

        private RectTransform _rect = null;

        private Transform _target = null;
        private Transform _targetParent = null;
        private Action<Transform> _targetChangedEvent = null;

        public RectTransform Rect => _rect;

        /// <summary>
        /// Removing before adding ensures that a handler subscribed twice is still registered, and
        /// called, only once.
        /// </summary>
        public event Action<Transform> TargetChanged {
            add {
                _targetChangedEvent -= value;
                _targetChangedEvent += value;
            }
            remove => _targetChangedEvent -= value;
        }

        protected override void OnDestroy() {
            _rect = null;
            _target = null;
            _targetParent = null;
            _targetChangedEvent = null;

            base.OnDestroy();
        }

        #region IARElement Methods

        /// <summary>
        /// The base Awake is empty, so this is where the CanvasGroup is added, the transforms are
        /// cached and the element starts hidden.
        /// </summary>
        protected override void Awake() {
            Initialize();
        }

        protected override void Initialize() {
            base.Initialize();
            // Expects a RectTransform on the same GameObject; AROverlay.CreateAROverlayElement
            // adds one before this component.
            _rect = GetComponent<RectTransform>();
        }

        public void SetTarget(Transform target) {
            SetTarget(target, Vector3.zero);
        }

        public void SetTarget(Transform target, Vector3 offset) {
            if (target == null) {
                Logger.LogWarning(GetType().Name, "Target is null Can't setup AR Component");
            }

            _target = target;
            // The parent is captured when the target is set, and the offset calculation uses that
            // captured parent.
            _targetParent = _target.parent;
            _targetOffset = offset;

            if (_targetChangedEvent != null) {
                _targetChangedEvent.Invoke(_target);
            }
        }

        public Vector3 GetTargetPosition() {
            if (HaveTarget() == false) {
                return Vector3.zero;
            }

            // The offset is applied in the parent's space. Example: parent at (0,0,10) with no
            // rotation or scale, target localPosition (0,1,0) and offset (0,2,0) gives (0,3,10). A
            // zero offset, or a target with no parent, returns the plain world position, so the
            // offset is ignored in the latter case.
            if (_targetOffset == Vector3.zero || _targetParent == null) {
                return _target.position;
            }

            return _targetParent.TransformPoint(_target.localPosition + _targetOffset);
        }

        public Vector3 GetTargetPositionWithoutOffset() {
            if (HaveTarget() == false) {
                return Vector3.zero;
            }

            return _target.position;
        }

        public Quaternion GetTargetRotation() {
            if (HaveTarget() == false) {
                return Quaternion.identity;
            }

            return _target.rotation;
        }

        public bool HaveTarget() {
            return _target != null;
        }

        protected override Distance ProcessDistance() {
            // Measures from the offset target position, not from the UI element's own transform as
            // the base class does.
            return Distance.FromMeters(Vector3.Distance(GetTargetPosition(), CurrentCameraTransform.position));
        }

        public bool IsVisible(float visibilityThreshold) {
            // The dot of the raw delta with the unit forward vector is the target's signed depth
            // along the view. Example: 5 m ahead gives 5, 5 m behind gives -5, so a threshold of 0
            // shows only targets in front.
            Vector3 targetDelta = GetTargetPosition() - CurrentCameraTransform.position;
            var dot = Vector3.Dot(targetDelta, CurrentCameraTransform.forward);

            return dot > visibilityThreshold;
        }

        public void InitializeARElement(RectTransform itemToParent) {
            ParentItem(itemToParent, Vector3.zero);

            // Components are looked up on the adopted rect, not on this element's GameObject.
            IARComponent[] components = itemToParent.GetComponents<IARComponent>();
            int componentsCount = components.Length;

            for (int i = 0; i < componentsCount; ++i) {
                IARComponent component = components[i];

                AddComponent(component);
                component.Init(this);
            }
        }

        public void ParentItem(RectTransform itemToParent, Vector3 offset) {
            itemToParent.transform.SetParent(_rect);
            SetChildPosition(itemToParent, offset);
        }

        /// <summary>
        /// Both anchors collapse to one point, given as a fraction of the parent rect;
        /// PositionOffset, which AROffsettingComponent sets, shifts the rect away from that point.
        /// </summary>
        public void SetAnchorPosition(Vector2 anchorPosition) {
            _rect.anchorMin = anchorPosition;
            _rect.anchorMax = anchorPosition;
            _rect.anchoredPosition = PositionOffset;
        }

        public void SetChildPositionZero(RectTransform rect) {
            SetChildPosition(rect, Vector3.zero);
        }

        public void SetChildPosition(RectTransform rect, Vector3 offset) {
            // Centre anchors, so the child sits at the element's anchor point plus the given
            // offset.
            var anchor = Vector2.one * 0.5f;

            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.anchoredPosition = offset;
            rect.localScale = Vector3.one;
        }

        public int CompareTo(AROverlayElement other) {
            // The farther element sorts first. Equal distances return 1, never 0.
            return DistanceToCamera - other.DistanceToCamera > Distance.Zero ? -1 : 1;
        }

        public void WorldToScreenAnchorPosition(Camera camera, out Vector2 anchorPosition2d) {
            // WorldToScreenPoint returns pixels. Dividing by the camera's pixel size gives a
            // viewport fraction. Example: (960,540) on a 1920x1080 camera gives (0.5,0.5). A
            // full-screen camera rect has position (0,0), so nothing is subtracted.
            var anchorPosition = camera.WorldToScreenPoint(GetTargetPosition());

            anchorPosition2d.x = (anchorPosition.x / camera.pixelWidth) - (2 * camera.rect.position.x);
            anchorPosition2d.y = (anchorPosition.y / camera.pixelHeight) - (2 * camera.rect.position.y);
        }

        #endregion
    }
}
