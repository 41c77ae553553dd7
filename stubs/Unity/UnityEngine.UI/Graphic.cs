// Stand-in for Unity's UI package (UnityEngine.UI.Graphic): not the engine; a UI element's color, material and
// raycast settings held as set; its mesh is built into a VertexHelper when rebuilt, and nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        protected static Material s_DefaultUI = null;
        protected static Texture2D s_WhiteTexture = Texture2D.whiteTexture;

        /// <summary>
        /// Always null in this stub, whereas Unity returns the canvas default material.
        /// </summary>
        public static Material defaultGraphicMaterial => s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        [System.NonSerialized] private RectTransform m_RectTransform;
        [System.NonSerialized] private CanvasRenderer m_CanvasRenderer;
        [System.NonSerialized] private Canvas m_Canvas;
        [System.NonSerialized] private bool m_VertsDirty;
        [System.NonSerialized] private bool m_MaterialDirty;
        [System.NonSerialized] private static readonly VertexHelper s_VertexHelper = new VertexHelper();

        protected Graphic() { }

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public RectTransform rectTransform => m_RectTransform != null ? m_RectTransform : (m_RectTransform = GetComponent<RectTransform>());

        public Canvas canvas
        {
            get
            {
                if (m_Canvas == null) CacheCanvas();
                return m_Canvas;
            }
        }

        private void CacheCanvas()
        {
            var list = GetComponentsInParent<Canvas>(false);
            m_Canvas = null;
            foreach (var c in list)
            {
                if (c.isActiveAndEnabled) { m_Canvas = c; break; }
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value) return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual Material materialForRendering
        {
            get
            {
                var components = new List<IMaterialModifier>();
                GetComponents(components);
                var currentMat = material;
                for (var i = 0; i < components.Count; i++)
                {
                    if (components[i] is Behaviour b && !b.isActiveAndEnabled) continue;
                    currentMat = components[i].GetModifiedMaterial(currentMat);
                }
                return currentMat;
            }
        }

        public virtual Texture mainTexture => s_WhiteTexture;

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetMaterialDirty();
            SetVerticesDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_VertsDirty = true;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            m_MaterialDirty = true;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        protected override void OnRectTransformDimensionsChange()
        {
            if (gameObject.activeInHierarchy)
            {
                if (CanvasUpdateRegistry.IsRebuildingLayout()) SetVerticesDirty();
                else
                {
                    SetVerticesDirty();
                    SetLayoutDirty();
                }
            }
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            m_Canvas = null;
            if (!IsActive()) return;
            CacheCanvas();
            SetAllDirty();
        }


        protected override void OnEnable()
        {
            base.OnEnable();
            CacheCanvas();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
            base.OnDestroy();
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty)
            {
                UpdateGeometry();
                m_VertsDirty = false;
            }
            if (m_MaterialDirty)
            {
                UpdateMaterial();
                m_MaterialDirty = false;
            }
        }

        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        protected virtual void UpdateMaterial()
        {
            if (!IsActive()) return;
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
            canvasRenderer.SetTexture(mainTexture);
        }

        /// <summary>
        /// The built mesh stays in the shared VertexHelper and is never handed to the
        /// CanvasRenderer, unlike Unity, which fills a mesh and sets it on the renderer.
        /// </summary>
        protected virtual void UpdateGeometry()
        {
            var vh = s_VertexHelper;
            if (rectTransform != null && rectTransform.rect.width >= 0 && rectTransform.rect.height >= 0)
                OnPopulateMesh(vh);
            else
                vh.Clear();

            var components = new List<IMeshModifier>();
            GetComponents(components);
            for (var i = 0; i < components.Count; i++) components[i].ModifyMesh(vh);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            var v = new Vector4(r.x, r.y, r.x + r.width, r.y + r.height);
            Color32 color32 = color;
            vh.Clear();
            vh.AddVert(new Vector3(v.x, v.y), color32, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(v.x, v.w), color32, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(v.z, v.w), color32, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(v.z, v.y), color32, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }


        /// <summary>
        /// Unlike Unity, the climb does not stop at a Canvas with overrideSorting. A group that
        /// ignores parent groups also ends the whole climb here, while Unity still asks the
        /// non-group filters above it.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var filters = t.GetComponents<ICanvasRaycastFilter>();
                bool ignoreParentGroups = false;
                foreach (var filter in filters)
                {
                    if (filter is Behaviour b && !b.isActiveAndEnabled) continue;
                    if (filter is CanvasGroup group)
                    {
                        if (!group.blocksRaycasts) return false;
                        if (group.ignoreParentGroups) ignoreParentGroups = true;
                        continue;
                    }
                    if (!filter.IsRaycastLocationValid(sp, eventCamera)) return false;
                }
                if (ignoreParentGroups) break;
            }
            return true;
        }

        /// <summary>
        /// No pixel-perfect snapping here: Unity returns a pixel-adjusted rect when the canvas is
        /// pixel perfect and not world space.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        // The engine fades over the duration; with nothing drawn the color is applied at once.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB = true)
        {
            if (canvasRenderer == null || (!useRGB && !useAlpha)) return;
            Color current = canvasRenderer.GetColor();
            if (!useRGB) targetColor = new Color(current.r, current.g, current.b, targetColor.a);
            else if (!useAlpha) targetColor = new Color(targetColor.r, targetColor.g, targetColor.b, current.a);
            canvasRenderer.SetColor(targetColor);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
            => CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);
    }

    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }
}
