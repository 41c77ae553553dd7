// Stand-in for Unity's UI package (UnityEngine.EventSystems.UIBehaviour): not the engine; the base of the UI
// components: the engine's lifecycle messages as overridable methods.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }

        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;

        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnTransformParentChanged() { }
        protected internal virtual void OnCanvasGroupChanged() { }

        public bool IsDestroyed() => this == null;
    }
}
