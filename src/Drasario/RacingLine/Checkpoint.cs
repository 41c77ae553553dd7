/*
 * Holds one checkpoint: a world position, a plane, a collision radius, three role flags (start,
 * end, return) and a block index. The constructor sets every value, and afterwards only BlockIndex
 * can change.
 */
using UnityEngine;

namespace Drasario.RacingLine
{
    public class Checkpoint
    {
        private Vector3 _position;
        private Plane _plane;
        private float _collisionRadius;
        private bool _isStartCheckpoint;
        private bool _isEndCheckpoint;
        private bool _isReturnCheckpoint;
        private int _blockIndex;

        public Vector3 Position => _position;
        public Plane Plane => _plane;
        public float CollisionRadius => _collisionRadius;
        public bool IsStartCheckpoint => _isStartCheckpoint;
        public bool IsEndCheckpoint => _isEndCheckpoint;
        public bool IsReturnCheckpoint => _isReturnCheckpoint;
        /// <summary>
        /// This is the only member with a setter. It is -1 when the constructor gets no index.
        /// </summary>
        public int BlockIndex { get => _blockIndex; set => _blockIndex = value; }

        /// <summary>
        /// The flags are stored as given and not checked against each other, so one checkpoint can
        /// be start, end and return at once. collisionRadius defaults to 10.
        /// </summary>
        public Checkpoint(Vector3 position, Plane plane, bool isStartCheckpoint, bool isEndCheckpoint, bool isReturnCheckpoint, int blockIndex = -1, float collisionRadius = 10f)
        {
            _position = position;
            _plane = plane;
            _collisionRadius = collisionRadius;
            _isStartCheckpoint = isStartCheckpoint;
            _isEndCheckpoint = isEndCheckpoint;
            _isReturnCheckpoint = isReturnCheckpoint;
            _blockIndex = blockIndex;
        }
    }
}
