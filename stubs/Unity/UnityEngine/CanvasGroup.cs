// Stand-in for the Unity engine (UnityEngine.CanvasGroup): not the engine; alpha, interactable, blocksRaycasts
// held as set; the UI's Selectables read them through the hierarchy.
namespace UnityEngine
{
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        float m_Alpha = 1f;
        bool m_Interactable = true;
        bool m_BlocksRaycasts = true;
        bool m_IgnoreParentGroups;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable
        {
            get => m_Interactable;
            set { if (m_Interactable == value) return; m_Interactable = value; Changed(); }
        }

        public bool blocksRaycasts
        {
            get => m_BlocksRaycasts;
            set => m_BlocksRaycasts = value;
        }

        public bool ignoreParentGroups
        {
            get => m_IgnoreParentGroups;
            set { if (m_IgnoreParentGroups == value) return; m_IgnoreParentGroups = value; Changed(); }
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;

        // The engine sends OnCanvasGroupChanged to the components below the group.
        void Changed()
        {
            if (gameObject == null) return;
            foreach (var ui in gameObject.GetComponentsInChildren<EventSystems.UIBehaviour>(true))
                ui.OnCanvasGroupChanged();
        }
    }
}
