// Stand-in for Unity's UI package (UnityEngine.EventSystems.RaycastResult): not the engine; one hit of a
// raycaster: the object hit, the raycaster, distance and positions.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        private GameObject m_GameObject;

        public GameObject gameObject
        {
            get => m_GameObject;
            set => m_GameObject = value;
        }

        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingGroupID;
        public int sortingGroupOrder;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
        public int displayIndex;

        public bool isValid => module != null && gameObject != null;

        public void Clear()
        {
            gameObject = null;
            module = null;
            distance = 0f;
            index = 0f;
            depth = 0;
            sortingGroupID = 0;
            sortingGroupOrder = 0;
            sortingLayer = 0;
            sortingOrder = 0;
            worldNormal = Vector3.up;
            worldPosition = Vector3.zero;
            screenPosition = Vector2.zero;
        }

        /// <summary>
        /// Holds only the name, raycaster and distance; Unity's text also gives the index, depth,
        /// positions and sort fields.
        /// </summary>
        public override string ToString() => isValid ? $"Name: {gameObject}\nmodule: {module}\ndistance: {distance}" : "";
    }
}
