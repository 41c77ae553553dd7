/*
 * Holds the data for one racing-line checkpoint: a world position, a plane, three role flags fixed
 * at construction, and a block index.
 */
using UnityEngine;

namespace Drasario.RacingLine
{
    public class Checkpoint
    {
        private Vector3 _position;
        private Plane _plane;
        private bool _isStartCheckpoint;
        private bool _isEndCheckpoint;
        private bool _isReturnCheckpoint;
        private int _blockIndex;

        /// <summary>
        /// blockIndex defaults to -1 when the caller leaves it out.
        /// </summary>
        public Checkpoint(Vector3 position, Plane plane, bool isStartCheckpoint, bool isEndCheckpoint, bool isReturnCheckpoint, int blockIndex = -1)
        {
            _position = position;
            _plane = plane;
            _isStartCheckpoint = isStartCheckpoint;
            _isEndCheckpoint = isEndCheckpoint;
            _isReturnCheckpoint = isReturnCheckpoint;
            _blockIndex = blockIndex;
        }

        public Vector3 Position { get { return _position; } }
        public Plane Plane { get { return _plane; } }
        public bool IsStartCheckpoint { get { return _isStartCheckpoint; } }
        public bool IsEndCheckpoint { get { return _isEndCheckpoint; } }
        public bool IsReturnCheckpoint { get { return _isReturnCheckpoint; } }
        /// <summary>
        /// This is the only writable property, so the block index can be set or changed after the
        /// checkpoint is built.
        /// </summary>
        public int BlockIndex { get { return _blockIndex; } set { _blockIndex = value; } }
    }
}
