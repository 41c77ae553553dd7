/*
 * Picks random points along a door opening of set width, lying on the object's local X axis and
 * centered on its position.
 */
using UnityEngine;

namespace Drasario.GCU3.Game
{
    public class BuildingSimpleDoor : IBuildingEntrance
    {
        [SerializeField]
        [Tooltip("Width of the door, centered on transform pivot, along X-Axis, in meters")]
        private float _width = 1f;

        Vector3 _doorPivot = Vector3.zero;

        public override Vector3 RandomizeEntrancePoint()
        {
            return _doorPivot + transform.right * Random.Range(0f, _width);
        }

        private void Awake()
        {
            // Caches the left end of the opening, e.g. width 2 gives position minus 1 m along
            // right.
            _doorPivot = transform.position - transform.right * _width * 0.5f;
        }

    }
}
