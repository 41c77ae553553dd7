// Stand-in for Unity's UI package (UnityEngine.UI layout: the layout interfaces, LayoutElement, LayoutGroup,
// HorizontalLayoutGroup, VerticalLayoutGroup, GridLayoutGroup, ContentSizeFitter, LayoutRebuilder): not the
// engine; a plain layout pass that places the children of a group in a row, a column or a grid from their
// preferred and flexible sizes (no padding or child alignment) and fits a rect to its content.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }

    public interface ILayoutSelfController : ILayoutController { }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    /// <summary>
    /// Enabling, disabling or reparenting this element marks no rebuild here, unlike Unity, which
    /// calls SetDirty from those callbacks. The preferredHeight setter marks one even when the
    /// value is unchanged, while Unity marks only on a change.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout = false;
        [SerializeField] private float m_MinWidth = -1;
        [SerializeField] private float m_MinHeight = -1;
        [SerializeField] private float m_PreferredWidth = -1;
        [SerializeField] private float m_PreferredHeight = -1;
        [SerializeField] private float m_FlexibleWidth = -1;
        [SerializeField] private float m_FlexibleHeight = -1;
        [SerializeField] private int m_LayoutPriority = 1;

        protected LayoutElement() { }

        public virtual bool ignoreLayout => m_IgnoreLayout;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => m_MinWidth;
        public virtual float minHeight => m_MinHeight;
        public virtual float preferredWidth => m_PreferredWidth;
        public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
        public virtual float flexibleWidth => m_FlexibleWidth;
        public virtual float flexibleHeight => m_FlexibleHeight;
        public virtual int layoutPriority => m_LayoutPriority;

        protected void SetDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }
    }

    internal static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0);
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0);

        public static float GetLayoutProperty(RectTransform rect, System.Func<ILayoutElement, float> property, float defaultValue)
            => GetLayoutProperty(rect, property, defaultValue, out _);

        // The value of the highest-priority enabled layout element of the rect that gives one (>= 0).
        public static float GetLayoutProperty(RectTransform rect, System.Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0;
            float min = defaultValue;
            int maxPriority = int.MinValue;
            var components = new List<Component>();
            rect.GetComponents(typeof(ILayoutElement), components);
            for (int i = 0; i < components.Count; i++)
            {
                var layoutComp = components[i] as ILayoutElement;
                if (layoutComp is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = layoutComp.layoutPriority;
                if (priority < maxPriority) continue;
                float prop = property(layoutComp);
                if (prop < 0) continue;
                if (priority > maxPriority)
                {
                    min = prop;
                    maxPriority = priority;
                    source = layoutComp;
                }
                else if (prop > min)
                {
                    min = prop;
                    source = layoutComp;
                }
            }
            return min;
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [System.NonSerialized] private RectTransform m_Rect;
        [System.NonSerialized] private readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

        private Vector2 m_TotalMinSize = Vector2.zero;
        private Vector2 m_TotalPreferredSize = Vector2.zero;
        private Vector2 m_TotalFlexibleSize = Vector2.zero;

        protected LayoutGroup() { }

        protected RectTransform rectTransform => m_Rect != null ? m_Rect : (m_Rect = GetComponent<RectTransform>());
        protected List<RectTransform> rectChildren => m_RectChildren;

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            var rt = rectTransform;
            if (rt == null) return;
            for (int i = 0; i < rt.childCount; i++)
            {
                var child = rt.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeInHierarchy) continue;
                var ignorers = child.GetComponents<ILayoutIgnorer>();
                bool ignore = false;
                foreach (var ig in ignorers)
                {
                    if (ig is Behaviour b && !b.isActiveAndEnabled) continue;
                    if (ig.ignoreLayout) { ignore = true; break; }
                }
                if (!ignore) m_RectChildren.Add(child);
            }
        }

        public abstract void CalculateLayoutInputVertical();

        public virtual float minWidth => GetTotalMinSize(0);
        public virtual float preferredWidth => GetTotalPreferredSize(0);
        public virtual float flexibleWidth => GetTotalFlexibleSize(0);
        public virtual float minHeight => GetTotalMinSize(1);
        public virtual float preferredHeight => GetTotalPreferredSize(1);
        public virtual float flexibleHeight => GetTotalFlexibleSize(1);
        public virtual int layoutPriority => 0;

        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected float GetTotalMinSize(int axis) => m_TotalMinSize[axis];
        protected float GetTotalPreferredSize(int axis) => m_TotalPreferredSize[axis];
        protected float GetTotalFlexibleSize(int axis) => m_TotalFlexibleSize[axis];

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            m_TotalMinSize[axis] = totalMin;
            m_TotalPreferredSize[axis] = totalPreferred;
            m_TotalFlexibleSize[axis] = totalFlexible;
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.up;
            rect.anchorMax = Vector2.up;
            Vector2 sizeDelta = rect.sizeDelta;
            sizeDelta[axis] = size;
            rect.sizeDelta = sizeDelta;
            Vector2 anchoredPosition = rect.anchoredPosition;
            anchoredPosition[axis] = (axis == 0) ? (pos + size * rect.pivot[axis]) : (-pos - size * (1f - rect.pivot[axis]));
            rect.anchoredPosition = anchoredPosition;
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos)
        {
            if (rect == null) return;
            SetChildAlongAxis(rect, axis, pos, rect.sizeDelta[axis]);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            if (isRootLayoutGroup) SetDirty();
        }

        private bool isRootLayoutGroup
        {
            get
            {
                Transform parent = transform.parent;
                if (parent == null) return true;
                return parent.GetComponent(typeof(ILayoutGroup)) == null;
            }
        }

        protected virtual void OnTransformChildrenChanged() => SetDirty();

        /// <summary>
        /// While a layout rebuild is running, Unity defers this mark to a coroutine. Here it is
        /// queued at once and waits for the registry's next pass.
        /// </summary>
        protected void SetDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] private float m_Spacing = 0;
        [SerializeField] private bool m_ChildForceExpandWidth = true;
        [SerializeField] private bool m_ChildForceExpandHeight = true;
        [SerializeField] private bool m_ChildControlWidth = true;
        [SerializeField] private bool m_ChildControlHeight = true;
        [SerializeField] private bool m_ReverseArrangement = false;

        void GetChildSizes(RectTransform child, int axis, bool controlSize, out float min, out float preferred, out float flexible)
        {
            if (!controlSize)
            {
                min = child.sizeDelta[axis];
                preferred = min;
                flexible = 0;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            float totalMin = 0, totalPreferred = 0, totalFlexible = 0;
            var children = rectChildren;
            for (int i = 0; i < children.Count; i++)
            {
                GetChildSizes(children[i], axis, controlSize, out float min, out float preferred, out float flexible);
                if (childForceExpandSize) flexible = Mathf.Max(flexible, 1);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min, totalMin);
                    totalPreferred = Mathf.Max(preferred, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + m_Spacing;
                    totalPreferred += preferred + m_Spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0)
            {
                totalMin -= m_Spacing;
                totalPreferred -= m_Spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            var children = rectChildren;
            int startIndex = m_ReverseArrangement ? children.Count - 1 : 0;
            int endIndex = m_ReverseArrangement ? -1 : children.Count;
            int increment = m_ReverseArrangement ? -1 : 1;

            if (alongOtherAxis)
            {
                for (int i = startIndex; i != endIndex; i += increment)
                {
                    RectTransform child = children[i];
                    GetChildSizes(child, axis, controlSize, out float min, out float preferred, out float flexible);
                    if (childForceExpandSize) flexible = Mathf.Max(flexible, 1);
                    float requiredSpace = Mathf.Clamp(size, min, flexible > 0 ? size : preferred);
                    if (controlSize) SetChildAlongAxis(child, axis, 0, requiredSpace);
                    else SetChildAlongAxis(child, axis, 0);
                }
            }
            else
            {
                float pos = 0;
                float itemFlexibleMultiplier = 0;
                float surplusSpace = size - GetTotalPreferredSize(axis);
                if (surplusSpace > 0)
                {
                    if (GetTotalFlexibleSize(axis) > 0) itemFlexibleMultiplier = surplusSpace / GetTotalFlexibleSize(axis);
                }
                float minMaxLerp = 1;
                if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                    minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));

                for (int i = startIndex; i != endIndex; i += increment)
                {
                    RectTransform child = children[i];
                    GetChildSizes(child, axis, controlSize, out float min, out float preferred, out float flexible);
                    if (childForceExpandSize) flexible = Mathf.Max(flexible, 1);
                    float childSize = Mathf.Lerp(min, preferred, minMaxLerp);
                    childSize += flexible * itemFlexibleMultiplier;
                    if (controlSize) SetChildAlongAxis(child, axis, pos, childSize);
                    else SetChildAlongAxis(child, axis, pos);
                    pos += childSize + m_Spacing;
                }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected HorizontalLayoutGroup() { }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, false);
        }

        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected VerticalLayoutGroup() { }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, true);
        }

        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        private enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        private enum Axis { Horizontal = 0, Vertical = 1 }
        private enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] private Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] private Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] private Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] private Vector2 m_Spacing = Vector2.zero;
        [SerializeField] private Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] private int m_ConstraintCount = 2;

        protected GridLayoutGroup() { }

        int Columns(float width)
        {
            if (m_Constraint == Constraint.FixedColumnCount) return m_ConstraintCount;
            if (m_Constraint == Constraint.FixedRowCount) return Mathf.Max(1, Mathf.CeilToInt(rectChildren.Count / (float)m_ConstraintCount - 0.001f));
            if (m_CellSize.x + m_Spacing.x <= 0) return int.MaxValue;
            return Mathf.Max(1, Mathf.FloorToInt((width + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
        }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            // In flexible mode the minimum width here equals the preferred square-root column
            // count. Unity's minimum is one column.
            int cols = m_Constraint == Constraint.FixedColumnCount ? m_ConstraintCount
                : m_Constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(rectChildren.Count / (float)m_ConstraintCount - 0.001f)
                : Mathf.CeilToInt(Mathf.Sqrt(rectChildren.Count));
            float size = cols * m_CellSize.x + Mathf.Max(0, cols - 1) * m_Spacing.x;
            SetLayoutInputForAxis(size, size, -1, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            // With FixedRowCount the height here counts only the rows actually filled; for one
            // child and two rows that is one row. Unity reserves the full constraint count of
            // rows.
            int cols = Columns(rectTransform.rect.width);
            int rows = Mathf.CeilToInt(rectChildren.Count / (float)cols);
            float size = rows * m_CellSize.y + Mathf.Max(0, rows - 1) * m_Spacing.y;
            SetLayoutInputForAxis(size, size, -1, 1);
        }

        public override void SetLayoutHorizontal() => SetCells(0);
        public override void SetLayoutVertical() => SetCells(1);

        void SetCells(int axis)
        {
            int cols = Columns(rectTransform.rect.width);
            int rows = Mathf.Max(1, Mathf.CeilToInt(rectChildren.Count / (float)Mathf.Max(1, cols)));
            int cornerX = (int)m_StartCorner % 2;
            int cornerY = (int)m_StartCorner / 2;
            for (int i = 0; i < rectChildren.Count; i++)
            {
                int positionX, positionY;
                if (m_StartAxis == Axis.Horizontal)
                {
                    positionX = i % cols;
                    positionY = i / cols;
                }
                else
                {
                    positionX = i / rows;
                    positionY = i % rows;
                }
                // The flip uses the full column count. With 2 children and 5 columns from
                // UpperRight, they land in columns 4 and 3, whereas Unity clamps to the filled
                // columns (1 and 0) and then places the block by child alignment.
                if (cornerX == 1) positionX = cols - 1 - positionX;
                if (cornerY == 1) positionY = rows - 1 - positionY;
                if (axis == 0) SetChildAlongAxis(rectChildren[i], 0, positionX * (m_CellSize[0] + m_Spacing[0]), m_CellSize[0]);
                else SetChildAlongAxis(rectChildren[i], 1, positionY * (m_CellSize[1] + m_Spacing[1]), m_CellSize[1]);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        private enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2,
        }

        [SerializeField] private FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] private FitMode m_VerticalFit = FitMode.Unconstrained;

        protected ContentSizeFitter() { }

        RectTransform rectTransform => transform as RectTransform;

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange() => SetDirty();

        private void HandleSelfFittingAlongAxis(int axis)
        {
            FitMode fitting = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            if (fitting == FitMode.Unconstrained) return;
            float size = fitting == FitMode.MinSize ? LayoutUtility.GetMinSize(rectTransform, axis) : LayoutUtility.GetPreferredSize(rectTransform, axis);
            rectTransform.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        public virtual void SetLayoutHorizontal() => HandleSelfFittingAlongAxis(0);
        public virtual void SetLayoutVertical() => HandleSelfFittingAlongAxis(1);

        protected void SetDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
    }

    public class LayoutRebuilder : ICanvasElement
    {
        private RectTransform m_ToRebuild;

        public Transform transform => m_ToRebuild;

        public bool IsDestroyed() => m_ToRebuild == null;

        public void Rebuild(CanvasUpdate executing)
        {
            if (executing == CanvasUpdate.Layout) ForceRebuildLayoutImmediate(m_ToRebuild);
        }

        public void LayoutComplete() { }
        public void GraphicUpdateComplete() { }

        public override bool Equals(object obj) => obj is LayoutRebuilder other && other.m_ToRebuild == m_ToRebuild;
        public override int GetHashCode() => m_ToRebuild != null ? m_ToRebuild.GetHashCode() : 0;

        static bool Enabled(Component c) => c != null && (!(c is Behaviour b) || b.isActiveAndEnabled);

        // Sizes are computed from the children up (leaves first), then set from the top down, horizontal then vertical.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            CalculateInputs(layoutRoot, true);
            SetLayouts(layoutRoot, true);
            CalculateInputs(layoutRoot, false);
            SetLayouts(layoutRoot, false);
        }

        /// <summary>
        /// Recurses into every active child, while Unity skips the subtree of a rect with no
        /// enabled layout element or layout group.
        /// </summary>
        static void CalculateInputs(RectTransform rect, bool horizontal)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            for (int i = 0; i < rect.childCount; i++) CalculateInputs(rect.GetChild(i) as RectTransform, horizontal);
            var elements = rect.GetComponents<ILayoutElement>();
            foreach (var e in elements)
            {
                if (!(e is Component c) || !Enabled(c)) continue;
                if (horizontal) e.CalculateLayoutInputHorizontal(); else e.CalculateLayoutInputVertical();
            }
        }

        /// <summary>
        /// Always descends into children here. Unity descends only below a rect with an enabled
        /// controller and skips a ScrollRect acting on its own content.
        /// </summary>
        static void SetLayouts(RectTransform rect, bool horizontal)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var controllers = rect.GetComponents<ILayoutController>();
            foreach (var c in controllers)
            {
                if (!(c is ILayoutSelfController) || !(c is Component comp) || !Enabled(comp)) continue;
                if (horizontal) c.SetLayoutHorizontal(); else c.SetLayoutVertical();
            }
            foreach (var c in controllers)
            {
                if (c is ILayoutSelfController || !(c is Component comp) || !Enabled(comp)) continue;
                if (horizontal) c.SetLayoutHorizontal(); else c.SetLayoutVertical();
            }
            for (int i = 0; i < rect.childCount; i++) SetLayouts(rect.GetChild(i) as RectTransform, horizontal);
        }

        internal static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || rect.gameObject == null) return;
            RectTransform layoutRoot = rect;
            for (Transform parent = rect.parent; parent is RectTransform p && p.GetComponent(typeof(ILayoutGroup)) is Component c && Enabled(c); parent = parent.parent)
                layoutRoot = p;
            if (!Enabled(layoutRoot.GetComponent(typeof(ILayoutController))) && layoutRoot == rect) return;
            CanvasUpdateRegistry.TryRegisterCanvasElementForLayoutRebuild(new LayoutRebuilder { m_ToRebuild = layoutRoot });
        }
    }
}
