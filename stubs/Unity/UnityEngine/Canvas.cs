// Stand-in for the Unity engine (UnityEngine.Canvas): not the engine; a canvas holds its settings as set and
// draws nothing; ForceUpdateCanvases runs the UI's pending layout and graphic rebuilds.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        float m_ScaleFactor = 1f;
        public float scaleFactor
        {
            get => m_ScaleFactor;
            set => m_ScaleFactor = value > 0f ? value : m_ScaleFactor;
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return false;
                }
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// This stub always gives the whole screen, whatever renderMode and worldCamera are set to;
        /// in Unity, a canvas drawn by a camera reports that camera's pixel rect.
        /// </summary>
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();
    }
}
