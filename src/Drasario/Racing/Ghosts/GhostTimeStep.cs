/*
 * Step value for the ghost time record, holding a frame delta, a time value and an initialized
 * flag, serialized through ISerializer.
 */
using Drasario.Serialization;

namespace Drasario.Racing.Ghosts
{
    public struct GhostTimeStep : Common.Record.IStep
    {

        //Members
        private static readonly byte CURRENT_VERSION = 02;

        private float _deltaTime;
        private float _time;
        private bool _initialized;
        //End of members



        //Properties
        public float DeltaTime
        {
            get { return _deltaTime; }
            set { _deltaTime = value; }
        }

        public float Time
        {
            get { return _time; }
            set { _time = value; }
        }
        //End of properties


        public void Delete()
        {
        }

        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        public void Initialize()
        {
            _deltaTime = 0;
            _time = 0;
            _initialized = true;
        }

        public bool IsInitialized()
        {
            return _initialized;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _deltaTime, "deltaTime");

            // The time field is always written. On read it is taken only when the parent data
            // version is at least 2, so older data reads just the delta and leaves _time as it
            // was.
            if (parentDataVersion >= CURRENT_VERSION || serializer.IsWriting())
            {
                serializer.Serialize(ref _time, "Time");
            }

            // Any read marks the step initialized, even when the time field was skipped.
            if(serializer.IsReading())
            {
                _initialized = true;
            }
        }
    }
}
