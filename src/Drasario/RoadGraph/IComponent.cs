/*
 * The lifecycle callbacks a road-graph component receives; Component and Composite implement them
 * explicitly, and ComponentContainer relays its own lifecycle to an instance of this type.
 */
namespace Drasario.RoadGraph
{
    public interface IComponent
    {
        void Update();
        void Awake();
        void Start();
        void OnEnable();
        void OnDisable();
        void OnCreate();
        void OnDestroy();
        void OnLevelLoaded();
        void Reload();
        void OnDrawGizmos();
        void OnSceneGUI();
        void OnAttachToContainer(ComponentContainer container);
    }
}
