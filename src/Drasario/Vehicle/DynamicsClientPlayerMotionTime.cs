/*
 * An ECS buffer element that pairs a received motion snapshot with its timing. It holds the frame
 * count, the physics time the sender stamped, the server time at reception, the expected send
 * interval, and the local velocity and position at reception. One constructor takes full motion
 * messages and the other locked motion. Each reads its own send interval from
 * VehicleDynamicsManager, and the locked variant is converted to full form. ComputeLatency turns
 * the timestamps into signed seconds, and Equals compares only the send time.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    public struct DynamicsClientPlayerMotionTime : IBufferElementData
    {
        private ulong _physicsTimeWhenMessageSendMs;
        private DynamicsClientPlayerMotion _dynamicsClientPlayerMotion;
        private float _messageSentTimeInterval;
        private float3 _velocityWhenReceivedMessage;
        private float3 _positionWhenReceivedMessage;
        private int _frameCount;
        private ulong _serverTimeWhenMessageReceivedMs;

        internal ulong PhysicsTimeWhenMessageSendMs => _physicsTimeWhenMessageSendMs;

        internal ulong ServerTimeWhenMessageReceivedMs => _serverTimeWhenMessageReceivedMs;

        internal int FrameCount => _frameCount;

        internal float MessageSentTimeInterval => _messageSentTimeInterval;

        internal DynamicsClientPlayerMotion DynamicsClientPlayerMotion { get => _dynamicsClientPlayerMotion; set => _dynamicsClientPlayerMotion = value; }
        
        internal float3 VelocityWhenReceivedMessage => _velocityWhenReceivedMessage;

        internal float3 PositionWhenReceivedMessage => _positionWhenReceivedMessage;

        internal DynamicsClientPlayerMotionTime(int frameCount, ulong messageReceivedServerTimeMs, ulong messageSendPhysicsServerTimeMs, DynamicsClientPlayerMotion dynamicsClientPlayerMotion, Dynamics dynamics)
        {
            _frameCount = frameCount;
            _physicsTimeWhenMessageSendMs = messageSendPhysicsServerTimeMs;
            _serverTimeWhenMessageReceivedMs = messageReceivedServerTimeMs;
            // The interval is copied from the singleton at construction, so later changes to the
            // manager do not affect elements already stored.
            _messageSentTimeInterval = VehicleDynamicsManager.Instance.MotionMessageSentTimeInterval;
            _dynamicsClientPlayerMotion = dynamicsClientPlayerMotion;
            _velocityWhenReceivedMessage = (float3) dynamics.Velocity;
            _positionWhenReceivedMessage = (float3)dynamics.Position;
        }

        internal DynamicsClientPlayerMotionTime(int frameCount, ulong serverTimeWhenMessageReceivedMs, ulong physicsTimeWhenMessageSendMs, DynamicsClientPlayerLockedMotion dynamicsClientPlayerLockedMotion, Dynamics dynamics)
        {
            _frameCount = frameCount;
            _physicsTimeWhenMessageSendMs = physicsTimeWhenMessageSendMs;
            _serverTimeWhenMessageReceivedMs = serverTimeWhenMessageReceivedMs;
            _messageSentTimeInterval = VehicleDynamicsManager.Instance.LockedMotionMessageSentTimeInterval;
            // Conversion keeps only position, rotation, mechanisms and inputs from the locked
            // snapshot.
            _dynamicsClientPlayerMotion = new DynamicsClientPlayerMotion(dynamicsClientPlayerLockedMotion);
            _velocityWhenReceivedMessage = (float3) dynamics.Velocity;
            _positionWhenReceivedMessage = (float3)dynamics.Position;
        }

        public float ComputeLatency(ulong timeAheadMs)
        {
            // Shifts the reception time back by the caller's offset before comparing it with the
            // send stamp.
            ulong correctedServerTime = _serverTimeWhenMessageReceivedMs - timeAheadMs;
            
            // Branches on which value is larger so the ulong subtraction never goes below zero and
            // the sign is applied afterwards. For example, sent 1000 with corrected 1080 gives 80
            // × Constants.MSToS, and sent 1100 gives −20 × Constants.MSToS.
            if (_physicsTimeWhenMessageSendMs >= correctedServerTime)
            {
                return -(float)(_physicsTimeWhenMessageSendMs - correctedServerTime) * Constants.MSToS;
            }
            else
            {
                return (correctedServerTime - _physicsTimeWhenMessageSendMs) * Constants.MSToS;
            }
        }

        public override bool Equals(object obj)
        {
            // Two elements count as equal whenever their send times match, whatever their other
            // fields hold.
            if (((DynamicsClientPlayerMotionTime) obj)._physicsTimeWhenMessageSendMs == _physicsTimeWhenMessageSendMs)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
