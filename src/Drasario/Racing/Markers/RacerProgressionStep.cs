/*
 * Snapshot of a racer's lap progress for recording and rewind. It holds marker indices, lap count,
 * lap begin time, best and last lap times, two crossing flags, and the step's time and frame
 * delta. Serialization handles a version byte first, so data stored before the crossing flags
 * existed can still be loaded.
 */
using Drasario.Serialization;

namespace Drasario.Racing.Markers
{
    public struct RacerProgressionStep : Common.Record.IStep
    {

        //Members
        private const byte CURRENT_VERSION = 2;

        /// <summary>
        /// Holds the version read from data or, when writing, the current version; it decides
        /// whether the crossing flags are serialized.
        /// </summary>
        private byte _serializedVersion;
        /// <summary>
        /// Set only by Initialize; Serialize leaves it unchanged on read.
        /// </summary>
        private bool _isInitialized;
        private float _time;
        private float _deltaTime;
        private int _currentMarkerIndex;
        private int _nextMarkerIndex;
        private int _currentLap;
        private float _currentLapBeginTime;
        private float _bestLapTime;
        private float _lastLapTime;
        private bool _crossedStartingLine;
        private bool _crossedFirstNonStartCheckpoint;
        //End of members



        //Properties

        public float Time
        {
            get { return _time; }
            set { _time = value; }
        }

        public float DeltaTime
        {
            get { return _deltaTime; }
            set { _deltaTime = value; }
        }

        public int CurrentMarkerIndex
        {
            get { return _currentMarkerIndex; }
            set { _currentMarkerIndex = value; }
        }

        public int NextMarkerIndex
        {
            get { return _nextMarkerIndex; }
            set { _nextMarkerIndex = value; }
        }

        public int CurrentLap
        {
            get { return _currentLap; }
            set { _currentLap = value; }
        }

        public float CurrentLapBeginTime
        {
            get { return _currentLapBeginTime; }
            set { _currentLapBeginTime = value; }
        }

        public float BestLapTime
        {
            get { return _bestLapTime; }
            set { _bestLapTime = value; }
        }

        public float LastLapTime
        {
            get { return _lastLapTime; }
            set { _lastLapTime = value; }
        }

        public bool CrossedStartingLine
        {
            get { return _crossedStartingLine; }
            set { _crossedStartingLine = value; }
        }

        public bool CrossedFirstNonStartCheckpoint
        {
            get { return _crossedFirstNonStartCheckpoint; }
            set { _crossedFirstNonStartCheckpoint = value; }
        }

        //End of properties



        public void Initialize()
        {
            _time = 0.0f;
            _deltaTime = 0.0f;
            _currentMarkerIndex = 0;
            _nextMarkerIndex = 1;
            _currentLap = 0;
            _currentLapBeginTime = 0.0f;
            // Starting values are float.MaxValue for the best lap and float.MinValue, the most
            // negative float, for the last lap, not zero.
            _bestLapTime = float.MaxValue;
            _lastLapTime = float.MinValue;
            _crossedStartingLine = false;
            _crossedFirstNonStartCheckpoint = false;

            _isInitialized = true;
        }

        public void Delete()
        {
        }

        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        public bool IsInitialized()
        {
            return _isInitialized;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // On write the version byte is set to 2 before it is emitted, so the flags below are
            // always written; on read the byte takes the stored value.
            if (serializer.IsWriting())
                _serializedVersion = CURRENT_VERSION;
            // The version byte comes first so it is known before the version-gated fields are
            // reached.
            serializer.Serialize(ref _serializedVersion, "v");
            serializer.Serialize(ref _deltaTime, "DeltaTime");
            serializer.Serialize(ref _time, "Time");
            serializer.Serialize(ref _currentMarkerIndex, "CurrentMarkerIndex");
            serializer.Serialize(ref _nextMarkerIndex, "NextMarkerIndex");
            serializer.Serialize(ref _currentLap, "CurrentLap");
            serializer.Serialize(ref _currentLapBeginTime, "CurrentLapBeginTime");
            serializer.Serialize(ref _bestLapTime, "BestLapTime");
            serializer.Serialize(ref _lastLapTime, "LastLapTime");

            // Data stored below version 2 has no flags, so on such reads they keep their prior
            // values, e.g. false after Initialize.
            if(_serializedVersion >= 2)
            {
                // The checkpoint flag is serialized before the starting-line flag, the reverse of
                // their declaration order.
                serializer.Serialize(ref _crossedFirstNonStartCheckpoint, "crossedFirstNonStartCheckpoint");
                serializer.Serialize(ref _crossedStartingLine, "crossedStartingLine");
            }
        }

    }
}
