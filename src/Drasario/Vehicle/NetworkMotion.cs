/*
 * Holds a value-type snapshot of network timing for a vehicle: latency, interpolation and
 * extrapolation ids, time ahead, time without collision, and time since the last message. Its only
 * data source is FillFromNativeComponentData, which reads the entity's client-player component
 * from the main world. Being a struct, it is copied on assignment, so Set and the fill method
 * change only the instance they are called on.
 */
using Drasario.Serialization;
using Unity.Entities;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    public struct NetworkMotion : ISerializable,  IMotion
    {
        private float _latencyMs;
        private int _interpolationId;
        private int _extrapolationId;
        private float _fixedTimeAhead;
        private float _durationWithoutCollision;
        private float _timeSinceReceivedMessage;

        internal float LatencyMs => _latencyMs;
        internal int InterpolationId => _interpolationId;
        internal int ExtrapolationId => _extrapolationId;
        internal float FixedTimeAhead => _fixedTimeAhead;
        internal float DurationWithoutCollision => _durationWithoutCollision;
        internal float TimeSinceReceivedMessage => _timeSinceReceivedMessage;

        public void ApplyNativeToComponentData(Entity entityECS)
        {
            return;
        }

        public void ApplyNativeToDynamics(Dynamics dynamics)
        {
            return;
        }

        public void FillFromNativeComponentData(Entity entityECS)
        {
            var entityManager = BaseSceneSingleton<CommonDOTSManager>.Instance.GetMainWorld().EntityManager;
            
            // Entities without this component leave every field at its earlier value.
            if(entityManager.HasComponent<DynamicsClientPlayerComponentData>(entityECS))
            {
                var dynamicsNetworkComponentData = entityManager.GetComponentData<DynamicsClientPlayerComponentData>(entityECS);
                // Latency and message age are converted with SToMS. For example, a latency of 0.05
                // becomes 50 if SToMS is 1000. The other four fields are copied unconverted.
                _latencyMs = dynamicsNetworkComponentData.Latency * Common.Constants.SToMS;
                _timeSinceReceivedMessage = dynamicsNetworkComponentData.TimeSinceReceivedMessage * Common.Constants.SToMS;
                _interpolationId = dynamicsNetworkComponentData.InterpolationId;
                _extrapolationId = dynamicsNetworkComponentData.ExtrapolationId;
                _fixedTimeAhead = dynamicsNetworkComponentData.FixedTimeAhead;
                _durationWithoutCollision = dynamicsNetworkComponentData.DurationWithoutCollision;
            }
        }

        public void FillFromNativeDynamics(Dynamics dynamics)
        {
            return;
        }
        
        public void FillFromNativeDynamics(NativeVehicleDynamics nativeDynamics)
        {
            return;
        }
        
        /// <summary>
        /// Copies all six fields, so the result matches the source field for field.
        /// </summary>
        internal void Set(NetworkMotion source)
        {
            _latencyMs = source._latencyMs;
            _interpolationId = source._interpolationId;
            _extrapolationId = source._extrapolationId;
            _fixedTimeAhead = source._fixedTimeAhead;
            _durationWithoutCollision = source._durationWithoutCollision;
            _timeSinceReceivedMessage = source._timeSinceReceivedMessage;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The keys differ from the field names, such as "latency" and "timeAhead", so renaming
            // a key breaks reading of data written under the old one.
            serializer.Serialize(ref _latencyMs, "latency");
            serializer.Serialize(ref _interpolationId, "interpolationId");
            serializer.Serialize(ref _extrapolationId, "extrapolationId");
            serializer.Serialize(ref _fixedTimeAhead, "timeAhead");
            serializer.Serialize(ref _durationWithoutCollision, "durationWithoutCollision");
            serializer.Serialize(ref _timeSinceReceivedMessage, "timeSinceReceivedMessage");
        }
    }
}
