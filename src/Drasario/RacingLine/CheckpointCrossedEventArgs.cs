/*
 * Carries the data raised with a CheckpointCrossed event: the crossing time, the lap count and
 * index, and the crossed, next and farthest-crossed checkpoints as planes with their indices. It
 * also carries flags for lap and race completion. The setters and the constructor are internal, so
 * only code in this assembly fills an instance and outside code can only read it. Clear resets the
 * values so the same instance can be filled again.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.RacingLine
{
    public class CheckpointCrossedEventArgs : BaseEventArgs<EventType>
    {
        public   float Time { get { return _time; } internal set { _time = value; } }
        public   int RaceLapCount { get { return _raceLapCount; } internal set { _raceLapCount = value; } }
        public   int RaceLapIndex { get { return _raceLapIndex; } internal set { _raceLapIndex = value; } }
        public   int CheckpointIndex { get { return _checkpointIndex; } internal set { _checkpointIndex = value; } }
        public   Plane Checkpoint { get { return _checkpoint; } internal set { _checkpoint = value; } }
        public   bool IsLapFinished { get { return _isLapFinished; } internal set { _isLapFinished = value; } }
        public   bool IsRaceFinished { get { return _isRaceFinished; } internal set { _isRaceFinished = value; } }
        public   int NextCheckpointIndex { get { return _nextCheckpointIndex; } internal set { _nextCheckpointIndex = value; } }
        public   Plane NextCheckpoint { get { return _nextCheckpoint; } internal set { _nextCheckpoint = value; } }
        public   bool WillStartNewLap { get { return _willStartNewLap; } internal set { _willStartNewLap = value; } }
        public   bool WillFinishRace { get { return _willFinishRace; } internal set { _willFinishRace = value; } }
        public   int FarthestCheckpointCrossedIndex { get { return _farthestCheckpointCrossedIndex; } internal set { _farthestCheckpointCrossedIndex = value; } }
        public   Plane FarthestCheckpoint { get { return _farthestCheckpointCrossed; } internal set { _farthestCheckpointCrossed = value; } }

        /// <summary>
        /// Passes EventType.CheckpointCrossed to the base class, so every instance reports that
        /// event type.
        /// </summary>
        internal CheckpointCrossedEventArgs() : base(EventType.CheckpointCrossed) {}

        public override void Clear()
        {
            // The base state is reset first. Then each integer index and count goes back to the
            // int.MinValue sentinel and each flag goes back to false.
            base.Clear();
            _raceLapCount = int.MinValue;
            _raceLapIndex = int.MinValue;
            _checkpointIndex = int.MinValue;
            _isLapFinished = false;
            _isRaceFinished = false;
            _nextCheckpointIndex = int.MinValue;
            _willStartNewLap = false;
            _willFinishRace = false;
            _farthestCheckpointCrossedIndex = int.MinValue;
        }

        /// <summary>
        /// The integer fields and flags start at the same values that Clear writes, so a new
        /// instance and a cleared one agree on them.
        /// </summary>
        private float _time = float.MinValue;
        private int _raceLapCount = int.MinValue;
        private int _raceLapIndex = int.MinValue;
        private int _checkpointIndex = int.MinValue;
        private Plane _checkpoint;
        private bool _isLapFinished = false;
        private bool _isRaceFinished = false;
        private int _nextCheckpointIndex = int.MinValue;
        private Plane _nextCheckpoint;
        private bool _willStartNewLap = false;
        private bool _willFinishRace = false;
        private int _farthestCheckpointCrossedIndex = int.MinValue;
        private Plane _farthestCheckpointCrossed;
    }
}
