// Stand-in for Unity's UI package (UnityEngine.UI.Selectable): not the engine; the selectable registry (a copy registers on its own),
// interactable state (with the CanvasGroups above it), selection state from pointer and selection events,
// automatic and explicit navigation, and the color tint transition applied at once.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour,
        IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        private static Selectable[] s_Selectables = new Selectable[10];
        private static int s_SelectableCount = 0;

        protected enum SelectionState
        {
            Normal = 0,
            Highlighted = 1,
            Pressed = 2,
            Selected = 3,
            Disabled = 4,
        }

        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private SpriteState m_SpriteState;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        private int m_CurrentIndex = -1;
        // Registered when the registry holds this one at its index (a copy, which carries the index, is not).
        private bool Registered => m_CurrentIndex >= 0 && m_CurrentIndex < s_SelectableCount && s_Selectables[m_CurrentIndex] == this;

        protected Selectable() { }

        public Navigation navigation
        {
            get => m_Navigation;
            set { m_Navigation = value; OnSetProperty(); }
        }

        public ColorBlock colors
        {
            get => m_Colors;
            set { m_Colors = value; OnSetProperty(); }
        }

        public SpriteState spriteState
        {
            get => m_SpriteState;
            set { m_SpriteState = value; OnSetProperty(); }
        }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }

        private bool isPointerInside { get; set; }
        private bool isPointerDown { get; set; }
        private bool hasSelection { get; set; }

        public Image image
        {
            get => m_TargetGraphic as Image;
            set => m_TargetGraphic = value;
        }

        protected override void Awake()
        {
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        // The CanvasGroups above the object allow interaction unless one says no (up to one that ignores its parents).
        private bool GroupsAllowInteraction()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var groups = t.GetComponents<CanvasGroup>();
                bool ignoreParents = false;
                foreach (var g in groups)
                {
                    if (g == null || !g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) ignoreParents = true;
                }
                if (ignoreParents) break;
            }
            return true;
        }

        protected internal override void OnCanvasGroupChanged()
        {
            OnSetProperty();
        }

        public virtual bool IsInteractable() => GroupsAllowInteraction() && m_Interactable;

        protected override void OnEnable()
        {
            if (Registered) return;
            base.OnEnable();

            if (s_SelectableCount == s_Selectables.Length)
            {
                var temp = new Selectable[s_Selectables.Length * 2];
                Array.Copy(s_Selectables, temp, s_Selectables.Length);
                s_Selectables = temp;
            }

            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
                hasSelection = true;

            m_CurrentIndex = s_SelectableCount;
            s_Selectables[m_CurrentIndex] = this;
            s_SelectableCount++;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            OnCanvasGroupChanged();
        }

        private void OnSetProperty() => DoStateTransition(currentSelectionState, true);

        protected override void OnDisable()
        {
            if (!Registered) return;
            s_SelectableCount--;
            s_Selectables[s_SelectableCount].m_CurrentIndex = m_CurrentIndex;
            s_Selectables[m_CurrentIndex] = s_Selectables[s_SelectableCount];
            s_Selectables[s_SelectableCount] = null;
            InstantClearState();
            base.OnDisable();
            m_CurrentIndex = -1;
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (isPointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (isPointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        private void InstantClearState()
        {
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
            StartColorTween(Color.white, true);
        }

        // The color tint transition (the engine's default).
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (!gameObject.activeInHierarchy) return;

            Color tintColor;
            switch (state)
            {
                case SelectionState.Normal: tintColor = m_Colors.normalColor; break;
                case SelectionState.Highlighted: tintColor = m_Colors.highlightedColor; break;
                case SelectionState.Pressed: tintColor = m_Colors.pressedColor; break;
                case SelectionState.Selected: tintColor = m_Colors.selectedColor; break;
                case SelectionState.Disabled: tintColor = m_Colors.disabledColor; break;
                default: tintColor = Color.black; break;
            }
            StartColorTween(tintColor * m_Colors.colorMultiplier, instant);
        }

        private void StartColorTween(Color targetColor, bool instant)
        {
            if (m_TargetGraphic == null) return;
            m_TargetGraphic.CrossFadeColor(targetColor, instant ? 0f : m_Colors.fadeDuration, true, true);
        }

        private Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 localDir = Quaternion.Inverse(transform.rotation) * dir;
            Vector3 pos = transform.TransformPoint(GetPointOnRectEdge(transform as RectTransform, localDir));
            float maxScore = Mathf.NegativeInfinity;
            float maxFurthestScore = Mathf.NegativeInfinity;
            float score;

            bool wantsWrapAround = navigation.wrapAround && (m_Navigation.mode == Navigation.Mode.Vertical || m_Navigation.mode == Navigation.Mode.Horizontal);

            Selectable bestPick = null;
            Selectable bestFurthestPick = null;

            for (int i = 0; i < s_SelectableCount; ++i)
            {
                Selectable sel = s_Selectables[i];
                if (sel == this) continue;
                if (!sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None) continue;

                var selRect = sel.transform as RectTransform;
                Vector3 selCenter = selRect != null ? (Vector3)selRect.rect.center : Vector3.zero;
                Vector3 myVector = sel.transform.TransformPoint(selCenter) - pos;

                float dot = Vector3.Dot(dir, myVector);

                if (wantsWrapAround && dot < 0)
                {
                    score = -dot * myVector.sqrMagnitude;
                    if (score > maxFurthestScore)
                    {
                        maxFurthestScore = score;
                        bestFurthestPick = sel;
                    }
                    continue;
                }

                if (dot <= 0) continue;

                score = dot / myVector.sqrMagnitude;
                if (score > maxScore)
                {
                    maxScore = score;
                    bestPick = sel;
                }
            }

            if (wantsWrapAround && null == bestPick) return bestFurthestPick;
            return bestPick;
        }

        private static Vector3 GetPointOnRectEdge(RectTransform rect, Vector2 dir)
        {
            if (rect == null) return Vector3.zero;
            if (dir != Vector2.zero) dir /= Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            dir = rect.rect.center + Vector2.Scale(rect.rect.size, dir * 0.5f);
            return dir;
        }

        private void Navigate(AxisEventData eventData, Selectable sel)
        {
            if (sel != null && sel.IsActive()) eventData.selectedObject = sel.gameObject;
        }

        // A Slider or Scrollbar moved along its own axis changes its value instead of the selection.
        internal virtual bool MovesAlong(bool horizontal) => false;
        internal virtual void StepAlong(bool towardsEnd) { }

        public virtual Selectable FindSelectableOnLeft()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnLeft;
            if (m_Navigation.mode == Navigation.Mode.Automatic && MovesAlong(true)) return null;
            if ((m_Navigation.mode & Navigation.Mode.Horizontal) != 0) return FindSelectable(transform.rotation * Vector3.left);
            return null;
        }

        public virtual Selectable FindSelectableOnRight()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnRight;
            if (m_Navigation.mode == Navigation.Mode.Automatic && MovesAlong(true)) return null;
            if ((m_Navigation.mode & Navigation.Mode.Horizontal) != 0) return FindSelectable(transform.rotation * Vector3.right);
            return null;
        }

        public virtual Selectable FindSelectableOnUp()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnUp;
            if (m_Navigation.mode == Navigation.Mode.Automatic && MovesAlong(false)) return null;
            if ((m_Navigation.mode & Navigation.Mode.Vertical) != 0) return FindSelectable(transform.rotation * Vector3.up);
            return null;
        }

        public virtual Selectable FindSelectableOnDown()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnDown;
            if (m_Navigation.mode == Navigation.Mode.Automatic && MovesAlong(false)) return null;
            if ((m_Navigation.mode & Navigation.Mode.Vertical) != 0) return FindSelectable(transform.rotation * Vector3.down);
            return null;
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next;
            bool horizontal, towardsEnd;
            switch (eventData.moveDir)
            {
                case MoveDirection.Right: next = FindSelectableOnRight(); horizontal = true; towardsEnd = true; break;
                case MoveDirection.Up: next = FindSelectableOnUp(); horizontal = false; towardsEnd = true; break;
                case MoveDirection.Left: next = FindSelectableOnLeft(); horizontal = true; towardsEnd = false; break;
                case MoveDirection.Down: next = FindSelectableOnDown(); horizontal = false; towardsEnd = false; break;
                default: return;
            }
            if (next == null && MovesAlong(horizontal) && IsActive() && IsInteractable()) StepAlong(towardsEnd);
            else Navigate(eventData, next);
        }

        protected bool IsPressed()
        {
            if (!IsActive() || !IsInteractable()) return false;
            return isPointerDown;
        }

        private void EvaluateAndTransitionToSelectionState()
        {
            if (!IsActive() || !IsInteractable()) return;
            DoStateTransition(currentSelectionState, false);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            isPointerDown = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }
}
