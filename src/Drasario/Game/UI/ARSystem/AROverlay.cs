/*
 * Screen-space overlay that builds and drives AR elements pinned to world transforms. AddARElement
 * creates an element GameObject, registers it, gives it the current camera, puts it under a named
 * group root or the overlay's own transform, and adopts a caller's RectTransform together with its
 * IARComponents. Once an auto-update mode is chosen, Update or LateUpdate drops destroyed
 * elements. Each pass then projects every target to a viewport anchor, shows or hides the element,
 * and reorders siblings so nearer elements are drawn over farther ones.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    using Camera = UnityEngine.Camera;

    public class AROverlay : MonoBehaviour {
        public enum UpdateMode {
            None,
            Update,
            LateUpdate,
        }

        /// <summary>
        /// Delegates to AROverlayElement.CompareTo, which puts the farther element first and never
        /// returns 0.
        /// </summary>
        public class OverlayElementsComparer : IComparer<AROverlayElement> {
            public int Compare(AROverlayElement element1, AROverlayElement element2) {
                return element1.CompareTo(element2);
            }
        }

        /// <summary>
        /// IsVisible compares this value with the target's signed depth along the camera's forward
        /// axis; at 0, anything in front of the camera's plane counts as visible.
        /// </summary>
        [SerializeField, Range(-1, 1)]
        private float _visibilityThreshold = 0f;

        private Camera _camera;
        private Transform _root = null;

        /// <summary>
        /// Created on the first CreateAROverlayElement call; until then every update pass returns
        /// at once.
        /// </summary>
        private List<AROverlayElement> _overlayElements = null;
        /// <summary>
        /// Maps a group name to the full-size RectTransform that parents that group's elements;
        /// created when the first named group is requested.
        /// </summary>
        private Dictionary<string, RectTransform> _elementGroups = null;

        /// <summary>
        /// With None, neither Update nor LateUpdate moves the elements, so a caller must pick a
        /// mode before the overlay animates.
        /// </summary>
        private UpdateMode _autoUpdateMode = UpdateMode.None;

        private OverlayElementsComparer _overlayElementsComparer = new OverlayElementsComparer();

        /// <summary>
        /// Reused as the out target for screen projection so that per-element updates do not
        /// allocate.
        /// </summary>
        private Vector2 _localVector2d = new Vector2();

        protected void OnDestroy() {
            _root = null;
            _overlayElementsComparer = null;

            if (_overlayElements != null) {
                _overlayElements.Clear();
                _overlayElements = null;
            }

            if (_elementGroups != null) {
                _elementGroups.Clear();
                _elementGroups = null;
            }
        }

        private void Awake() {
            _root = transform;
        }

        /// <summary>
        /// Elements that already exist get the new camera here; elements created later get it in
        /// CreateAROverlayElement.
        /// </summary>
        public void SetCamera(Camera camera) {
            _camera = camera;

            if (_overlayElements != null) {
                foreach (AROverlayElement element in _overlayElements) {
                    element.SetCamera(_camera);
                }
            }
        }

        public void SetAutoUpdateMode(UpdateMode updateMode) {
            _autoUpdateMode = updateMode;
        }

        #region AR Elements

        /// <summary>
        /// Order matters: the element is created and registered, then parented into its group.
        /// Next, its anchors go to (100,100), far outside the parent's 0..1 range, which keeps it
        /// off the visible area until the first update computes a real anchor. Finally the caller's
        /// rect is adopted and its components are initialized against the element.
        /// </summary>
        public AROverlayElement AddARElement(RectTransform elementTransform, Transform target, string groupName, Vector3 targetOffset) {
            AROverlayElement element = CreateAROverlayElementForTarget(target, targetOffset);
            AddARElementToGroup(element, groupName);

            element.SetAnchorPosition(Vector3.one * 100f);

            element.InitializeARElement(elementTransform);

            return element;
        }

        public AROverlayElement AddARElement(RectTransform elementTransform, Transform target, string groupName) {
            return AddARElement(elementTransform, target, groupName, Vector3.zero);
        }

        #endregion

        #region AR Overlay

        protected void AddARElementToGroup(AROverlayElement arElement, string groupName) {
            // A null, empty or whitespace group name parents the element straight under the
            // overlay root, without creating a group.
            if (string.IsNullOrWhiteSpace(groupName)) {
                Transform objTransform = arElement.transform;
                objTransform.SetParent(_root);
                objTransform.localScale = Vector3.one;
            }
            else {
                if (_elementGroups == null) {
                    _elementGroups = new Dictionary<string, RectTransform>();
                }

                // An unknown name creates a new group root, which CreateGroupRoot also stores in
                // the dictionary, so later calls with the same name reuse it.
                if (!_elementGroups.TryGetValue(groupName, out RectTransform groupRoot)) {
                    groupRoot = CreateGroupRoot(groupName);
                }

                Transform objTransform = arElement.transform;
                objTransform.SetParent(groupRoot);
                objTransform.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// Expects _elementGroups to exist; AddARElementToGroup creates it before calling. An
        /// existing name returns the stored root instead of making a duplicate.
        /// </summary>
        protected RectTransform CreateGroupRoot(string groupName) {
            if (!_elementGroups.TryGetValue(groupName, out RectTransform groupRoot)) {
                // A new GameObject named after the group, given a RectTransform and stretched to
                // fill the overlay root.
                groupRoot = (new GameObject(groupName)).AddComponent<RectTransform>();

                SetParentFullsize(groupRoot, _root);

                _elementGroups.Add(groupName, groupRoot);
            }

            return groupRoot;
        }

        #endregion

        #region AR Element

        public AROverlayElement CreateAROverlayElementForTarget(Transform target, Vector3 targetOffset) {
            AROverlayElement arElement = CreateAROverlayElement(target.name);

            arElement.SetTarget(target, targetOffset);

            return arElement;
        }

        public AROverlayElement CreateAROverlayElementForTarget(Transform target) {
            return CreateAROverlayElementForTarget(target, Vector3.zero);
        }

        public AROverlayElement CreateAROverlayElement(string targetName) {
            // The element's GameObject is named from the target name so it can be told apart in
            // the hierarchy; it gets a RectTransform before AROverlayElement is added, so the
            // element's Awake finds it.
            GameObject arElementObj = new GameObject("AROverlayElement_" + targetName);
            arElementObj.AddComponent<RectTransform>();
            AROverlayElement arElement = arElementObj.AddComponent<AROverlayElement>();

            if (_overlayElements == null) {
                _overlayElements = new List<AROverlayElement>();
            }

            _overlayElements.Add(arElement);

            // Without a camera yet, the element waits for SetCamera on the overlay or for a
            // main-camera change event.
            if (_camera != null) {
                arElement.SetCamera(_camera);
            }

            return arElement;
        }

        #endregion

        #region Runtime

        private void Update() {
            // Only one of Update and LateUpdate runs the pass, chosen by the auto-update mode.
            if (_autoUpdateMode != UpdateMode.Update) {
                return;
            }

            UpdateARElements();
        }

        private void LateUpdate() {
            if (_autoUpdateMode != UpdateMode.LateUpdate) {
                return;
            }

            UpdateARElements();
        }

        private void UpdateARElements() {
            if (_overlayElements == null) {
                return;
            }

            // Unity's overloaded null test catches destroyed elements, so they are pruned before
            // the loop reads the count.
            _overlayElements.RemoveAll(element => element == null);

            int elementsCount = _overlayElements.Count;

            for (int i = 0; i < elementsCount; ++i) {
                AROverlayElement overlayElement = _overlayElements[i];

                UpdateARElement(overlayElement);
            }

            SortARComponents();
        }

        private void UpdateARElement(AROverlayElement overlayElement) {
            if (overlayElement != null && overlayElement.HaveTarget()) {
                // Converts the target's world position to a viewport fraction and uses it as the
                // element's anchor.
                overlayElement.WorldToScreenAnchorPosition(_camera, out _localVector2d);
                overlayElement.SetAnchorPosition(_localVector2d);
            }

            // Visibility is pushed every pass; hidden elements are faded out instantly, while
            // visible ones start a fade-in only if they are not already shown or fading in.
            if (overlayElement.IsVisible(_visibilityThreshold)) {
                overlayElement.AllowAndUpdateVisibility(true);
            }
            else {
                overlayElement.AllowAndUpdateVisibility(false);
            }
        }

        private void SortARComponents() {
            // After sorting, the list runs from farthest to nearest element.
            Utils.SortNoAlloc(ref _overlayElements, _overlayElementsComparer);

            int elementsCount = _overlayElements.Count;

            // Sibling index follows list order, so nearer elements get higher indices and Unity UI
            // draws them over farther ones. Example: distances 30, 10 and 50 m sort to 50, 30, 10
            // and receive indices 0, 1, 2, counted within each element's own parent.
            for (int i = 0; i < elementsCount; ++i) {
                _overlayElements[i].Root.SetSiblingIndex(i);
            }
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Anchors spanning 0..1 with zero offsets make the child exactly cover the parent's rect
        /// at unit scale.
        /// </summary>
        private void SetParentFullsize(RectTransform child, Transform parent) {
            child.SetParent(parent);

            child.anchorMin = Vector2.zero;
            child.anchorMax = Vector2.one;
            child.offsetMin = Vector2.zero;
            child.offsetMax = Vector2.zero;
            child.localScale = Vector3.one;
        }

        #endregion
    }
}
