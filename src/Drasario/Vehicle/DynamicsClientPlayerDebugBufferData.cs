/*
 * Stores one snapshot of a remote player's vehicle dynamics as an ECS buffer element and turns it
 * into a single diagnostic log line. The constructor captures the local native dynamics, target
 * velocity, last received LiteMotion, frames since that message, frame delta time, latency, server
 * reception time and an average speed. Log only reads these fields, and it assembles timing info,
 * four speeds in km/h and a position error.
 */
using System;
using System.Globalization;
using Drasario.Common;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle
{
    public struct DynamicsClientPlayerDebugBufferData : IBufferElementData
    {
        private NativeVehicleDynamics _nativeDynamics;
        
        private LiteMotion _liteMotionReceived;

        private int _nbFrameSinceMsgReceived;

        private float _deltaTime;

        private float _latencyBetweenTwoPlayers;

        private ulong _serverReceptionTime;

        private float3 _averageSpeed;

        private float3 _targetVelocity;

        internal NativeVehicleDynamics NativeDynamics => _nativeDynamics;

        internal DynamicsClientPlayerDebugBufferData(NativeVehicleDynamics nativeDynamics, float3 targetVelocity, int nbFrameSinceMsgReceived, LiteMotion liteMotionReceived, float deltaTime, float latency, ulong serverReceptionTime, float3 averageSpeed)
        {
            _nativeDynamics = nativeDynamics;
            _targetVelocity = targetVelocity;
            _nbFrameSinceMsgReceived = nbFrameSinceMsgReceived;
            _liteMotionReceived = liteMotionReceived;
            _deltaTime = deltaTime;

            _latencyBetweenTwoPlayers = latency;
            
            _serverReceptionTime = serverReceptionTime;

            _averageSpeed = averageSpeed;
        }

        internal void Log()
        {
            
            // The ulong is read as DateTime ticks (100 ns units), not as milliseconds.
            DateTime convertedDate = new DateTime((long)_serverReceptionTime);
            // Milliseconds are appended with no separator or padding, so 12 min 34 s 7 ms prints
            // as "12:347".
            String stringDateTimeMs = convertedDate.ToString("mm:ss", CultureInfo.CreateSpecificCulture("fr-FR")) 
                                                  + convertedDate.Millisecond;
            
            
            
            String strInfos = "Infos: Frame "+ _nbFrameSinceMsgReceived 
                               + ", Latency " + _latencyBetweenTwoPlayers.ToString("F2") 
                               + ", Server Time " + stringDateTimeMs;

            String strSpeeds = "Speeds: PreviousSpeed " + ToKmph(NativeDynamics.Velocity)
                               + ", Speed "+ ToKmph(_targetVelocity)
                               + ", SpeedReceived " + ToKmph(_liteMotionReceived.Velocity)
                               + ", AverageSpeed " + ToKmph(_averageSpeed);
            
            // The horizon in seconds is frames since the message × delta time + latency. For
            // example, 3 frames at 0.02 s plus 0.05 s of latency extrapolates the received motion
            // 0.11 s ahead before measuring its distance to the local position.
            float distanceError = math.length(_nativeDynamics.Position - (float3)_liteMotionReceived.ExtrapolatePosition(_nbFrameSinceMsgReceived * _deltaTime + _latencyBetweenTwoPlayers, default));
            
            String strDistance = "DistanceError : " + distanceError.ToString("F2");
            
            IDrasarioLogger.Log<VehicleRuntimeTags.NetworkClientPlayer>($"{strInfos} , {strSpeeds} , {strDistance}", null);
        }

        internal String ToKmph(float3 velocity)
        {
            // Uses only the magnitude, so direction is lost, and the result is rounded to whole
            // units after scaling by Constants.MpsToKmph.
            return (math.length(velocity) * Constants.MpsToKmph).ToString("F0");
        }
    }
}
