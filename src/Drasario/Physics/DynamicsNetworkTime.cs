/*
 * Records one received network message as a dynamic-buffer element: the physics-clock send time,
 * the physics and server clock times at reception, a frame count, the send interval, and the
 * body's velocity and position at reception. The constructor stores these values and derives the
 * latency once. Lerp overwrites an entry with a blend of two others, so a value between two
 * buffered messages can be built. The fields are private and exposed only through getters, so the
 * constructor and Lerp are their only writers.
 */
using Drasario.Common;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics {
    public struct DynamicsNetworkTime : IBufferElementData {
        public ulong PhysicsTimeWhenMessageSendMs {
            get { return _physicsTimeWhenMessageSendMs; }
        }

        public ulong PhysicsTimeWhenMessageReceivedMs {
            get { return _physicsTimeWhenMessageReceivedMs; }
        }

        public ulong ServerTimeWhenMessageReceivedMs {
            get { return _serverTimeWhenMessageReceivedMs; }
        }
        
        public int FrameCount {
            get { return _frameCount; }
        }

        public float MessageSentTimeInterval {
            get { return _messageSentTimeInterval; }
        }

        public float Latency {
            get { return _latency; }
        }

        public float3 VelocityWhenReceivedMessage {
            get { return _velocityWhenReceivedMessage; }
        }

        public float3 PositionWhenReceivedMessage {
            get { return _positionWhenReceivedMessage; }
        }

        private ulong _physicsTimeWhenMessageSendMs;
        private float _messageSentTimeInterval;
        private float3 _velocityWhenReceivedMessage;
        private float3 _positionWhenReceivedMessage;

        private int _frameCount;
        private ulong _physicsTimeWhenMessageReceivedMs;
        private ulong _serverTimeWhenMessageReceivedMs;
        private float _latency;

        /// <summary>
        /// Latency is derived here rather than passed in. The two physics-clock times are converted
        /// to double before subtracting, so a receive time earlier than the send time gives a
        /// negative value instead of wrapping as an unsigned subtraction would, and math.max then
        /// clamps it to 0. For example, sent at 1200 and received at 1500 gives 300, which is then
        /// scaled by Constants.MSToS.
        /// </summary>
        public DynamicsNetworkTime(int frameCount, ulong messageReceivedServerTimeMs,
            ulong messageSendPhysicsServerTimeMs, ulong physicsTimeWhenMessageReceivedMs,
            float messageSentTimeInterval, float3 velocity, float3 position) {
            _frameCount = frameCount;
            _physicsTimeWhenMessageSendMs = messageSendPhysicsServerTimeMs;
            _serverTimeWhenMessageReceivedMs = messageReceivedServerTimeMs;
            _physicsTimeWhenMessageReceivedMs = physicsTimeWhenMessageReceivedMs;
            _messageSentTimeInterval = messageSentTimeInterval;
            _velocityWhenReceivedMessage = velocity;
            _positionWhenReceivedMessage = position;
            _latency = math.max(0,
                (float)((double)_physicsTimeWhenMessageReceivedMs - (double)_physicsTimeWhenMessageSendMs) *
                Constants.MSToS);
        }

        /// <summary>
        /// Mutates this entry in place, so on a copy of the struct only the copy changes. Each
        /// field is math.lerp(from, to, ratio), so ratio 0 yields from and 1 yields to. The integer
        /// fields are truncated by the casts: frame counts 10 and 13 at ratio 0.5 give 11.5, stored
        /// as 11. Latency is blended directly, not recomputed from the blended times.
        /// </summary>
        public void Lerp(DynamicsNetworkTime from, DynamicsNetworkTime to, float ratio) {
            _physicsTimeWhenMessageSendMs = (ulong)math.lerp((double)from._physicsTimeWhenMessageSendMs,
                (double)to._physicsTimeWhenMessageSendMs, (double)ratio);
            _messageSentTimeInterval = math.lerp(from._messageSentTimeInterval, to._messageSentTimeInterval, ratio);
            _velocityWhenReceivedMessage =
                math.lerp(from._velocityWhenReceivedMessage, to._velocityWhenReceivedMessage, ratio);
            _positionWhenReceivedMessage =
                math.lerp(from._positionWhenReceivedMessage, to._positionWhenReceivedMessage, ratio);
            _frameCount = (int)math.lerp(from._frameCount, to._frameCount, ratio);
            _physicsTimeWhenMessageReceivedMs = (ulong)math.lerp((double)from._physicsTimeWhenMessageReceivedMs,
                (double)to._physicsTimeWhenMessageReceivedMs, (double)ratio);
            _serverTimeWhenMessageReceivedMs =
                (ulong)math.lerp((double)from._serverTimeWhenMessageReceivedMs,
                    (double)to._serverTimeWhenMessageReceivedMs, (double)ratio);

            _latency = math.lerp(from._latency, to._latency, ratio);
        }

        /// <summary>
        /// Equality looks only at the physics send time; every other field is ignored.
        /// </summary>
        public override bool Equals(object obj) {
            return (((DynamicsNetworkTime)obj))._physicsTimeWhenMessageSendMs == _physicsTimeWhenMessageSendMs;
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }
}
