// Stand-in for Unity's UI package (UnityEngine.UI.CanvasUpdateRegistry, ICanvasElement, CanvasUpdate): not the
// engine; the elements waiting for a layout or graphic rebuild, rebuilt when the canvases are about to render
// (Canvas.ForceUpdateCanvases).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5,
    }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    internal class CanvasUpdateRegistry
    {
        static CanvasUpdateRegistry s_Instance;

        bool m_PerformingLayoutUpdate;
        bool m_PerformingGraphicUpdate;
        readonly List<ICanvasElement> m_LayoutRebuildQueue = new List<ICanvasElement>();
        readonly List<ICanvasElement> m_GraphicRebuildQueue = new List<ICanvasElement>();

        protected CanvasUpdateRegistry()
        {
            Canvas.willRenderCanvases += PerformUpdate;
        }

        public static CanvasUpdateRegistry instance => s_Instance ??= new CanvasUpdateRegistry();

        static bool Alive(ICanvasElement e) => e != null && !(e is Object o && o == null) && !e.IsDestroyed();

        void PerformUpdate()
        {
            m_PerformingLayoutUpdate = true;
            // Elements registered while this pass runs go into the emptied queue and wait for the
            // next willRenderCanvases. Unity walks its live queue, so layout elements added
            // mid-pass still get the remaining steps this frame.
            var layout = new List<ICanvasElement>(m_LayoutRebuildQueue);
            m_LayoutRebuildQueue.Clear();
            layout.Sort((a, b) => ParentCount(a.transform).CompareTo(ParentCount(b.transform)));
            // Unlike Unity, an exception from Rebuild is not caught and logged here. It ends the
            // pass with the performing flag still set, and no clipping cull runs between the
            // layout and graphic passes.
            for (int i = 0; i <= (int)CanvasUpdate.PostLayout; i++)
                foreach (var e in layout)
                    if (Alive(e)) e.Rebuild((CanvasUpdate)i);
            foreach (var e in layout) if (Alive(e)) e.LayoutComplete();
            m_PerformingLayoutUpdate = false;

            m_PerformingGraphicUpdate = true;
            var graphics = new List<ICanvasElement>(m_GraphicRebuildQueue);
            m_GraphicRebuildQueue.Clear();
            for (int i = (int)CanvasUpdate.PreRender; i < (int)CanvasUpdate.MaxUpdateValue; i++)
                foreach (var e in graphics)
                    if (Alive(e)) e.Rebuild((CanvasUpdate)i);
            foreach (var e in graphics) if (Alive(e)) e.GraphicUpdateComplete();
            m_PerformingGraphicUpdate = false;
        }

        static int ParentCount(Transform child)
        {
            int count = 0;
            for (Transform t = child != null ? child.parent : null; t != null; t = t.parent) count++;
            return count;
        }

        public static void RegisterCanvasElementForLayoutRebuild(ICanvasElement element) => TryRegisterCanvasElementForLayoutRebuild(element);

        public static bool TryRegisterCanvasElementForLayoutRebuild(ICanvasElement element)
        {
            if (instance.m_LayoutRebuildQueue.Contains(element)) return false;
            instance.m_LayoutRebuildQueue.Add(element);
            return true;
        }

        public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element) => TryRegisterCanvasElementForGraphicRebuild(element);

        public static bool TryRegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            if (instance.m_PerformingGraphicUpdate || instance.m_GraphicRebuildQueue.Contains(element)) return false;
            instance.m_GraphicRebuildQueue.Add(element);
            return true;
        }

        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element)
        {
            instance.m_LayoutRebuildQueue.Remove(element);
            instance.m_GraphicRebuildQueue.Remove(element);
        }

        public static bool IsRebuildingLayout() => instance.m_PerformingLayoutUpdate;
    }
}
