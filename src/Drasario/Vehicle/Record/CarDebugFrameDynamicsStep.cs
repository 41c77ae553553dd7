/*
 * A recorded debug frame that holds a step duration, a timestamp and a CarMotionDebug snapshot.
 * Initialize, or a read through Serialize, gives the step a fresh motion object and marks it
 * initialized. Delete drops the motion so the step no longer references it.
 */
using System.Runtime.InteropServices;

using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Serialization;

namespace Drasario.Vehicle.Record
{
    /// <summary>
    /// Sequential layout keeps the fields in memory in declaration order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CarDebugFrameDynamicsStep : IStep, ISerializable, IVersionable, IDeletable
    {
        private static readonly byte CURRENT_VERSION = 1;

        private float _deltaTime;
        private CarMotionDebug _motion;
        private float _time;

        private bool _initialized;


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

        public CarMotionDebug Motion
        {
            get { return _motion; }
        }

        public void Delete()
        {
            _motion = null;
        }
        public void Initialize()
        {
            _motion = new CarMotionDebug();

            _deltaTime = 0;
            _time = 0;

            _initialized = true;
        }
        public bool IsInitialized() => _initialized;

        public void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            serializer.Serialize(ref _deltaTime, "deltaTime");
            serializer.Serialize(ref _time, "time");

            // A new CarMotionDebug is created on read so SerializeObject fills an object of its
            // own. Otherwise it would fill null, or a motion that this struct shares by reference
            // with a copy of it.
            if (serializer.IsReading())
                _motion = new CarMotionDebug();
            serializer.SerializeObject(ref _motion, "motion", parentDataVersion);

            if (serializer.IsReading())
                _initialized = true;
        }

        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }
    }
}
