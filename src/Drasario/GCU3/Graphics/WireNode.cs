/*
 * Tracks a node's last known world position and, for each move after the first detected one, makes
 * every WireNetWork in the scene update its wires. Changes are only noticed when
 * CheckPositionChanged is called.
 */
using UnityEngine;

namespace Drasario.GCU3.Graphics
{
    public class WireNode : MonoBehaviour
    {
        [SerializeField]
        private float _offset = 0;

        private Vector3 _previousPosition;

        private bool _firstCheckPositionChange = true;

        public float Offset => _offset;

        public void UpdatePreviousPosition()
        {
            _previousPosition = transform.position;
        }

        public void CheckPositionChanged()
        {
            // The first nonzero move from the stored position only records a baseline; since the
            // stored position starts at the origin, a node placed away from it usually takes that
            // first move at its first check.
            if (!Mathf.Approximately((_previousPosition - transform.position).magnitude, 0))
            {
                if (!_firstCheckPositionChange)
                {
                    OnPositionChanged();
                }
                UpdatePreviousPosition();
                _firstCheckPositionChange = false;
            }
        }

        private void OnPositionChanged()
        {
            // Every network in the scene is updated, not only ones linking this node.
            WireNetWork[] wireNetworks = FindObjectsByType<WireNetWork>(FindObjectsSortMode.None);
            if (wireNetworks != null && wireNetworks.Length > 0)
            {
                foreach (WireNetWork wireNetwork in wireNetworks)
                {
                    wireNetwork.UpdateWires();
                }
            }
        }
    }
}
