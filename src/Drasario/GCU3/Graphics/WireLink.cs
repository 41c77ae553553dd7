/*
 * A serializable link between two transforms, with an offset for each end and an integer wire id.
 */
namespace Drasario.GCU3.Graphics
{
    using UnityEngine;

    [System.Serializable]
    public struct WireLink
    {
        public Transform a;
        public Transform b;
        public float offsetA;
        public float offsetB;
        public int wireUniqueId;
    }
}
