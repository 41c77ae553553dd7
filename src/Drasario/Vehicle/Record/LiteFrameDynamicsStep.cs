/*
 * A lightweight recorded frame holding a step duration, a timestamp and a LiteMotion. Serialize
 * reads or writes the full motion for data of version 1 and later. For version 0 data the stream
 * holds only a position vector, which is loaded into the motion's Position.
 */
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Serialization;

using UnityEngine;

namespace Drasario.Vehicle.Record
{
    public struct LiteFrameDynamicsStep : IStep, ISerializable, IVersionable, IDeletable
    {
        private static readonly byte CURRENT_VERSION = 1;

        private float _deltaTime;
        private LiteMotion _liteMotion;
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

        public LiteMotion Motion
        {
            get { return _liteMotion; }
        }

        /// <summary>
        /// Left empty: unlike CarDebugFrameDynamicsStep, this step clears no reference on deletion.
        /// </summary>
        public void Delete()
        {
        }
        public void Initialize()
        {
            _liteMotion = new LiteMotion();

            _deltaTime = 0;
            _time = 0;
            _initialized = true;
        }
        public bool IsInitialized() => _initialized;

        public void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            serializer.Serialize(ref _deltaTime, "deltaTime");
            serializer.Serialize(ref _time, "time");

            // Creating a new LiteMotion on read means that, for version 0 streams, every field
            // other than Position stays at its default instead of carrying over from an earlier
            // use of this step.
            if (serializer.IsReading())
            {
                _liteMotion = new LiteMotion();
            }

            if (parentDataVersion > 0)
            {
                serializer.SerializeObject(ref _liteMotion, "liteMotion", parentDataVersion);
            }
            else
            {
                // Backward compatibility
                Vector3 _ = Vector3.zero;
                serializer.Serialize(ref _, "position"); // useless data now but consume stream content
                _liteMotion.Position = _;
            }

            if (serializer.IsReading())
                _initialized = true;
        }
        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }
    }
}
