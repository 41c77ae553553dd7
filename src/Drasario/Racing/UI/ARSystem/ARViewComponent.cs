/*
 * Keeps the AR overlay elements for one racer view. Initialize stores the view's racing camera and
 * starts an empty list. AddARComponent wires each ARRacerBaseUI to this view and parents it under
 * ArViewRoot. WorldToScreenPointRelative projects world points through the stored camera into
 * screen fractions that the elements use as anchors. SortARComponents reorders siblings so farther
 * elements are drawn behind nearer ones.
 */
using Drasario.Racing.Racer;
using Drasario.Racing.Race.UI;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.UI.ARSystem
{
    public class ARViewComponent : MonoBehaviour, IRacerViewComponent
    {
        [SerializeField]
        private Transform _arViewRoot;

        [SerializeField]
        private List<ARRacerBaseUI> _arComponents;

        public Transform ArViewRoot { get { return _arViewRoot; } }

        private UnityEngine.Camera _racerCamera;

        //--------------------------------------------------------------------------------

        #region Unity

        protected void OnDestroy()
        {
            if (_arComponents != null)
            {
                _arComponents.Clear();
                _arComponents = null;
            }

            _racerCamera = null;
        }

        #endregion

        #region IRacerViewComponent implementation

        void IRacerViewComponent.Initialize(RacerView racerView)
        {
            // Caches the racer's camera for projection. The list created here replaces whatever
            // was serialized, so AddARComponent adds into this fresh list.
            _racerCamera = racerView.RacingCamera.Camera;
            _arComponents = new List<ARRacerBaseUI>();
        }

        #endregion

        public void AddARComponent(ARRacerBaseUI arComponent)
        {
            // SetupView runs first so the element has its RectTransform cached and is parked
            // off-screen before it is shown under the view root.
            arComponent.SetupView(this);
            Transform racerBaseTransform = arComponent.transform;
            // worldPositionStays false keeps the element's local values when reparenting. The
            // world position, rotation and scale are then reset, and the anchors are rewritten by
            // the element's next UpdateRender.
            racerBaseTransform.SetParent(ArViewRoot, false);
            racerBaseTransform.position = Vector3.zero;
            racerBaseTransform.rotation = Quaternion.identity;
            racerBaseTransform.localScale = Vector3.one;
            _arComponents.Add(arComponent);
        }

        public Vector2 WorldToScreenPointRelative(Vector3 worldPosition)
        {
            Vector3 screenPos = _racerCamera.WorldToScreenPoint(worldPosition);
            if (screenPos.z < 0f)
            {
                // Points behind the camera have no on-screen position; place them outside the view.
                return new Vector2(-1f, -1f);
            }
            // Divides pixel coordinates by the screen size; for example, the point (960, 540) on a
            // 1920 x 1080 screen becomes (0.5, 0.5), the center.
            return new Vector2(screenPos.x / Screen.width, screenPos.y / Screen.height);
        }

        private void SortARComponents()
        {
            // Sorting uses ARRacerBaseUI.CompareTo, which puts the farthest element first. Giving
            // it the lowest sibling index makes Unity UI draw it first, so nearer elements render
            // on top.
            _arComponents.Sort();
            for (int i = 0; i < _arComponents.Count; ++i)
            {
                _arComponents[i].Root.SetSiblingIndex(i);
            }
        }
    }
}
