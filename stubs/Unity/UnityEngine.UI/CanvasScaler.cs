// Stand-in for Unity's UI package (UnityEngine.UI.CanvasScaler): not the engine; the scale mode and reference
// resolution held as set; the canvas scale factor follows them against the screen size.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ReferencePixelsPerUnit = 100;
        [SerializeField] protected float m_ScaleFactor = 1;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [Range(0, 1)] [SerializeField] protected float m_MatchWidthOrHeight = 0;

        protected CanvasScaler() { }

        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.01f, value); }
        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set
            {
                m_ReferenceResolution = value;
                const float k_MinimumResolution = 0.00001f;
                if (m_ReferenceResolution.x > -k_MinimumResolution && m_ReferenceResolution.x < k_MinimumResolution) m_ReferenceResolution.x = k_MinimumResolution * Mathf.Sign(m_ReferenceResolution.x);
                if (m_ReferenceResolution.y > -k_MinimumResolution && m_ReferenceResolution.y < k_MinimumResolution) m_ReferenceResolution.y = k_MinimumResolution * Mathf.Sign(m_ReferenceResolution.y);
            }
        }

        protected virtual void Update() => Handle();

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            // World-space canvases are left unchanged here, while the package sets their dynamic
            // pixels per unit.
            if (canvas.renderMode == RenderMode.WorldSpace) return;
            // Constant physical size is not computed: like constant pixel size, it keeps the scale
            // factor as set, whereas Unity derives it from the screen DPI.
            float factor = m_ScaleFactor;
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize && Screen.width > 0 && Screen.height > 0)
            {
                var screenSize = new Vector2(Screen.width, Screen.height);
                switch (m_ScreenMatchMode)
                {
                    case ScreenMatchMode.MatchWidthOrHeight:
                        float logWidth = Mathf.Log(screenSize.x / m_ReferenceResolution.x, 2);
                        float logHeight = Mathf.Log(screenSize.y / m_ReferenceResolution.y, 2);
                        factor = Mathf.Pow(2, Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight));
                        break;
                    case ScreenMatchMode.Expand:
                        factor = Mathf.Min(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                        break;
                    case ScreenMatchMode.Shrink:
                        factor = Mathf.Max(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                        break;
                }
            }
            canvas.scaleFactor = factor;
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }
    }
}
