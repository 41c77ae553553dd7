/*
 * Base for behaviours that modify an AR element. Init stores the element, its transform and its
 * CanvasGroup's transform for subclasses. Unity's Update calls UpdateInternal only after Init has
 * run. SetCamera and the lifecycle hooks are empty extension points.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    using Camera = UnityEngine.Camera;

    public abstract class IARComponent : MonoBehaviour {
        private IARElement _element = null;
        private Transform _root = null;
        private RectTransform _groupTransform = null;

        protected IARElement Element => _element;
        protected Transform Root => _root;
        protected Distance DistanceToCamera => _element.DistanceToCamera;
        protected RectTransform GroupTransform => _groupTransform;

        public virtual void Init(IARElement element) {
            _element = element;
            _root = element.gameObject.transform;
            // The cast yields null if the group's transform is not a RectTransform.
            _groupTransform = element.Group.transform as RectTransform;
        }

        public virtual void SetCamera(Camera camera) {
        }

        #region Life Cycle

        protected virtual void OnEnable() {
        }

        protected virtual void OnDisable() {
        }

        protected virtual void OnDestroy() {
            _element = null;
            _root = null;
            _groupTransform = null;
        }

        private void Update() {
            // Components placed in a scene but never passed to Init stay idle instead of reading a
            // null element.
            if (_element != null) {
                UpdateInternal();
            }
        }

        protected virtual void UpdateInternal() {
        }

        #endregion
    }
}
