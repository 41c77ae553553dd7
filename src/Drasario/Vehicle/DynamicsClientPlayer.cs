/*
 * Connects one Dynamics to the network through the ClientPlayer base. Each import update of the
 * Dynamics prunes the queued remote samples and, when the car runs on local input, makes a
 * throttled send of a motion, locked-motion or target-command message. Incoming buffers enter
 * through TryReceiveMessageFromServer, which filters them by type and fills four reused message
 * objects: motion data is queued with receipt times, and target commands feed an interval
 * recorder. The Dynamics control mode, not a stored flag, decides which side a car is on, and a
 * single timestamp field throttles every kind of send.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics;
using Drasario.Vehicle.DOTS;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using quaternion = Unity.Mathematics.quaternion;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Synchronizes one Dynamics across the network: the local side sends motion or target
    /// commands, and the remote side queues received motions in a timed list.
    /// </summary>
    public sealed class DynamicsClientPlayer : ClientPlayer
    {
        /// <summary>
        /// Compared against a millisecond difference, so 0.1 lets any gap of 1 ms or more pass.
        /// </summary>
        public static float TargetCommandMessageSentTime = 0.1f;

        /// <summary>
        /// Subscribes to the Dynamics update event, so the instance must be disposed with disposing
        /// true to unhook it. The finalizer path returns early and leaves the subscription in
        /// place.
        /// </summary>
        public DynamicsClientPlayer(byte id, bool isLocal, Dynamics dynamics)
        : base(id)
        {
            // Each message object is built with the initial id; SetId later pushes a changed id
            // into all of them.
            _lockedMotionMessage = new LockedMotionClientPlayerMessage(id);
            _motionMessage = new MotionClientPlayerMessage(id);
            // Message buffers are allocated once and reused for every send and receive.
            _motionReinitializedMessage = new MotionReinitializedClientPlayerMessage(id, dynamics);
            _targetCommandMessage = new TargetCommandClientPlayerMessage(id, dynamics);

            // Zero stands for nothing sent yet; both send paths treat it as a reason to send on
            // the next update.
            _lastMessageSentPhysicsServerTimeMs = 0;

            _dynamics = dynamics;
            _dynamics.ImportUpdateSystemEventHandler += OnImportUpdateSystemEventHandler;

            // This must come after _dynamics is assigned, because ApplySimulationLocallyToDynamics
            // dereferences it.
            ApplySimulationLocallyToDynamics(isLocal);
        }

        public Dynamics Dynamics
        {
            get { return _dynamics; }
        }

        public bool UseTargetCommandToSynchronizeRemotely
        {
            get { return _useTargetCommandToSynchronizeRemotely; }
            set { _useTargetCommandToSynchronizeRemotely = value; }
        }

        public override float MaxTimeIntervalBetweenPackets
        {
            get
            {
                // Only received target-command messages feed this recorder, so motion-only traffic
                // leaves it unchanged.
                return _timeIntervalBetweenPacketsRecorder.MaxValue;
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see the pruning and additions done
        /// here as they happen.
        /// </summary>
        public List<DynamicsClientPlayerMotionTime> DynamicsClientPlayerMotionTimeList
        {
            get { return _dynamicsClientPlayerMotionTimeList; }
        }

        protected override void Dispose(bool disposing)
        {
            // The base implementation is empty. The early return keeps the finalizer from touching
            // other managed objects.
            base.Dispose(disposing);

            if (!disposing)
            {
                return;
            }

            if (_dynamics != null)
            {
                // Releases any motion lock this player holds on the Dynamics before the handler is
                // unhooked and the reference dropped.
                _dynamics.RemoveMotionLocked(this);
                _dynamics.ImportUpdateSystemEventHandler -= OnImportUpdateSystemEventHandler;
                _dynamics = null;
            }

            if (_brokenPartMessage != null)
            {
                _brokenPartMessage.Dispose();
                _brokenPartMessage = null;
            }
            if (_lockedMotionMessage != null)
            {
                _lockedMotionMessage.Dispose();
                _lockedMotionMessage = null;
            }
            if (_motionMessage != null)
            {
                _motionMessage.Dispose();
                _motionMessage = null;
            }
            if (_motionReinitializedMessage != null)
            {
                _motionReinitializedMessage.Dispose();
                _motionReinitializedMessage = null;
            }
            if (_targetCommandMessage != null)
            {
                _targetCommandMessage.Dispose();
                _targetCommandMessage = null;
            }
        }


        protected internal override void SetId(byte id)
        {
            base.SetId(id);

            // _brokenPartMessage can be null, unlike the four messages built in the constructor,
            // so it alone uses a null-conditional call.
            _brokenPartMessage?.SetId(id);
            _lockedMotionMessage.SetId(id);
            _motionMessage.SetId(id);
            _motionReinitializedMessage.SetId(id);
            _targetCommandMessage.SetId(id);
        }

        /// <summary>
        /// Message types 0 through 3 cover the four types handled in OnReceiveClientPlayerMessage.
        /// </summary>
        protected internal override bool IsMessageTypeManaged(byte clientPlayerType)
        {
            return (clientPlayerType < 4);
        }


        /// <summary>
        /// Input mode marks a local car and Network mode a remote one. IsSimulatedLocally reads
        /// this back from the Dynamics.
        /// </summary>
        private void ApplySimulationLocallyToDynamics(bool isSimulatedLocally)
        {
            if (isSimulatedLocally)
            {
                _dynamics.SetControlMode(ControlMode.Input);
            }
            else
            {
                _dynamics.SetControlMode(ControlMode.Network);
            }
        }

        public override bool IsSimulatedLocally()
        {
            // Any control mode other than Input counts as remote, including modes set on the
            // Dynamics by other code.
            return _dynamics.ControlMode == ControlMode.Input;
        }
        public override void SetSimulationLocally(bool isSimulatedLocally)
        {
            ApplySimulationLocallyToDynamics(isSimulatedLocally);
        }


        public override void SendMessage(ClientPlayerMessage message)
        {
            // Counts the message's declared Size before forwarding, so the total grows even if the
            // send itself fails later.
            _messagesSentSize += message.Size;
            base.SendMessage(message);
        }

        private void OnReceiveClientPlayerMessage(byte messageType, byte[] messageDataBuffer)
        {
            // Incoming state applies only to remotely controlled cars, so a locally simulated car
            // rejects it.
            if (IsSimulatedLocally())
            {
                LogError($"Receive message error : player {_dynamics.name} is not simulated locally");
                return;
            }

            // Values that match none of the four cases fall to default and are dropped without
            // logging.
            NetworkClientPlayerMessageType clientPlayerMessageType = (NetworkClientPlayerMessageType)messageType;
            switch (clientPlayerMessageType)
            {
            default: break;
            case NetworkClientPlayerMessageType.LockedMotion:
                OnReceiveClientPlayerLockedMotionMessage(messageDataBuffer);
                break;
            case NetworkClientPlayerMessageType.Motion:
                OnReceiveMotionClientPlayerMessage(messageDataBuffer);
                break;
            // A reinitialization snaps the car to the received pose directly instead of queueing
            // it for extrapolation.
            case NetworkClientPlayerMessageType.MotionReinitialized:
                _motionReinitializedMessage.SetFromDataBuffer(messageDataBuffer);
                _dynamics.SetLiteMotion(_motionReinitializedMessage.LiteMotion);
                break;
            case NetworkClientPlayerMessageType.TargetCommand:
                OnReceiveClientPlayerTargetCommandMessage(messageDataBuffer);
                break;
            }
        }
        private void OnReceiveClientPlayerLockedMotionMessage(byte[] messageDataBuffer)
        {
            // The single reused message object is overwritten here. The values are copied into a
            // new list entry before the next message arrives.
            _lockedMotionMessage.SetFromDataBuffer(messageDataBuffer);

            // Records the current frame count and the local server time at receipt beside the
            // sender's Time stamp and motion.
            DynamicsClientPlayerMotionTime dynamicsClientPlayerMotionTime = new DynamicsClientPlayerMotionTime(_dynamics.FrameCount,
                                                                                                                SyncMultiplayerSingleton.Instance.GetServerTimeMs(),
                                                                                                                _lockedMotionMessage.Time,
                                                                                                                _lockedMotionMessage.DynamicsClientPlayerLockedMotion,
                                                                                                                this.Dynamics);

            _dynamicsClientPlayerMotionTimeList.Add(dynamicsClientPlayerMotionTime);
        }
        private void OnReceiveMotionClientPlayerMessage(byte[] messageDataBuffer)
        {
            _motionMessage.SetFromDataBuffer(messageDataBuffer);

            DynamicsClientPlayerMotionTime dynamicsClientPlayerMotionTime = new DynamicsClientPlayerMotionTime(_dynamics.FrameCount,
                                                                                                               SyncMultiplayerSingleton.Instance.GetServerTimeMs(),
                                                                                                               _motionMessage.Time,
                                                                                                               _motionMessage.DynamicsClientPlayerMotion,
                                                                                                               this.Dynamics);

            _dynamicsClientPlayerMotionTimeList.Add(dynamicsClientPlayerMotionTime);
        }
        /// <summary>
        /// The first packet only primes the timestamp; intervals are recorded from the second
        /// packet onward.
        /// </summary>
        private void OnReceiveClientPlayerTargetCommandMessage(byte[] messageDataBuffer)
        {
            // The previous time and validity are read before SetFromDataBuffer, because that call
            // overwrites the same reused message object.
            float lastTime = (float)_targetCommandMessage.Time;
            bool wasValid = _targetCommandMessage.IsValid;

            _targetCommandMessage.SetFromDataBuffer(messageDataBuffer);

            if (wasValid)
            {
                // For example, commands stamped 1000 ms and 1050 ms record an interval of 50.
                float timeInterval = (float)_targetCommandMessage.Time - lastTime;
                _timeIntervalBetweenPacketsRecorder.AddValue(timeInterval);
            }
        }

        protected internal override bool TryReceiveMessageFromServer(byte messageType, byte[] messageDataBuffer)
        {
            // A rejected type is logged and reported as false without counting its bytes or
            // dispatching it.
            if (!base.TryReceiveMessageFromServer(messageType, messageDataBuffer))
            {
                LogError($"messageType not managed : {messageType}");
                return false;
            }

            // Counts the raw buffer length, whereas sends count message.Size.
            _messagesReceivedSize += messageDataBuffer.Length;

            OnReceiveClientPlayerMessage(messageType, messageDataBuffer);
            return true;
        }

        private void Initialize()
        {
            // Setting this back to 0 makes the next SendMotionMessageToServer call send at once,
            // whatever the interval.
            _lastMessageSentPhysicsServerTimeMs = 0;
            _messagesSentSize = 0;
            _messagesReceivedSize = 0;
        }

        private ulong GetServerTimeMs()
        {
            return SyncMultiplayerSingleton.Instance.GetServerTimeMs();
        }

        private void SendMotionMessageToServer()
        {
            ulong serverTime = GetServerTimeMs();

            // Seconds of physics look-ahead are turned into whole milliseconds, truncated by the
            // cast; for example 0.05 s gives 50.
            ulong timeAhead = (ulong)(PhysicsManager.Instance.GetTimeAhead() * Constants.SToMS);
            // Stamps messages with physics time, which is server time minus the physics
            // look-ahead. Because the subtraction is unsigned, it wraps if the look-ahead exceeds
            // the server time.
            ulong physicsServerTimeMs = serverTime - timeAhead;

            // A value of 0 means nothing has been sent yet, which forces an immediate send.
            float elapsedTimeFromLastMessage = (physicsServerTimeMs - _lastMessageSentPhysicsServerTimeMs) * Constants.MSToS;
            // A locked car sends locked-motion messages on their own interval. Both branches share
            // the same timestamp, so switching between them does not restart the throttle.
            if (_dynamics.IsMotionLocked)
            {
                // The comparison is strict: with an interval of 0.1 s, an elapsed time of exactly
                // 100 ms waits one more update.
                if (_lastMessageSentPhysicsServerTimeMs == 0 || elapsedTimeFromLastMessage > VehicleDynamicsManager.Instance.LockedMotionMessageSentTimeInterval)
                {
                    _lastMessageSentPhysicsServerTimeMs = physicsServerTimeMs;

                    _lockedMotionMessage.Time = physicsServerTimeMs;
                    _lockedMotionMessage.FillFrom(_dynamics);

                    SendMessage(_lockedMotionMessage);
                }
            }
            else
            {
                // The interval comes from the manager on every call, so changing it there takes
                // effect on the next update.
                if (_lastMessageSentPhysicsServerTimeMs == 0 || elapsedTimeFromLastMessage > VehicleDynamicsManager.Instance.MotionMessageSentTimeInterval)
                {
                    _lastMessageSentPhysicsServerTimeMs = physicsServerTimeMs;

                    _motionMessage.Time = physicsServerTimeMs;
                    _motionMessage.FillFrom(_dynamics);

                    SendMessage(_motionMessage);
                }
            }
        }

        private bool TrySendTargetCommandMessageToServer()
        {
            // Unlike the motion path, this uses plain server time with no look-ahead subtracted,
            // and stores it in the same throttle field.
            ulong physicsServerTimeMs = GetServerTimeMs();

            // The unsigned difference is cast to long, so a stored time ahead of now reads as
            // negative and blocks the send. For example, a stored 1000 with a current 999 gives
            // -1.
            bool hasElapsed = (long)(physicsServerTimeMs - _lastMessageSentPhysicsServerTimeMs) >= TargetCommandMessageSentTime;
            if (!hasElapsed)
            {
                return false;
            }

            // The timestamp is updated only when a send happens, so blocked calls leave the
            // throttle window where it was.
            _lastMessageSentPhysicsServerTimeMs = physicsServerTimeMs;

            _targetCommandMessage.Time = physicsServerTimeMs;

            SendMessage(_targetCommandMessage);

            return true;
        }

        /// <summary>
        /// Runs once per import update. It first prunes old queued motions, then sends this frame's
        /// message if the car is local.
        /// </summary>
        private void OnImportUpdateSystemEventHandler()
        {
            // A deactivated player skips both pruning and sending. Received messages are still
            // queued, because the receive path does not check activation.
            if (!IsActivated)
            {
                return;
            }

            if (_dynamics == null)
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags.NetworkClientPlayer>($"Id : {this.Id} _dynamics == null");
                return;
            }

            // For example, MaxDurationToExtrapolate of 0.5 s keeps 500 ms of history.
            ulong timeToDestroyDeltaMs = (ulong)(VehicleDynamicsManager.Instance.MaxDurationToExtrapolate * Constants.SToMS);

            // Scratch list is cleared each update so candidates from an earlier frame are never
            // removed twice.
            _dynamicsClientPlayerMotionTimeListTemp.Clear();
            int dynamicsClientPlayerMotionTimeListCount = _dynamicsClientPlayerMotionTimeList.Count;
            // The newest entry is never pruned, starting at Count-2, so extrapolation always keeps
            // at least one sample.
            if (dynamicsClientPlayerMotionTimeListCount > 1)
            {
                // Entries older than now minus MaxDurationToExtrapolate are removed. For example,
                // 5000 ms now with 0.5 s gives 4500 ms.
                ulong endTime = (SyncMultiplayerSingleton.Instance.GetServerTimeMs() - timeToDestroyDeltaMs);

                for (int i = dynamicsClientPlayerMotionTimeListCount - 2; i >= 0; i--)
                {
                    DynamicsClientPlayerMotionTime dynamicsClientPlayerMotionTime = _dynamicsClientPlayerMotionTimeList[i];
                    // The comparison is strict, so an entry stamped exactly at endTime survives
                    // this update.
                    bool shouldDestroy = dynamicsClientPlayerMotionTime.PhysicsTimeWhenMessageSendMs < endTime;
                    if (shouldDestroy)
                    {
                        // Candidates are collected first, because removing while indexing
                        // backwards would shift later entries.
                        _dynamicsClientPlayerMotionTimeListTemp.Add(dynamicsClientPlayerMotionTime);
                    }
                }

                int removeSize = _dynamicsClientPlayerMotionTimeListTemp.Count;
                for (int i = 0; i < removeSize; i++)
                {
                    // Each Remove searches the list from the start, so the cost grows with list
                    // length times the number of removals.
                    _dynamicsClientPlayerMotionTimeList.Remove(_dynamicsClientPlayerMotionTimeListTemp[i]);
                }
            }

            // Remote cars only prune here; local cars also send, and
            // UseTargetCommandToSynchronizeRemotely picks which message type.
            if (IsSimulatedLocally())
            {
                if (UseTargetCommandToSynchronizeRemotely)
                {
                    TrySendTargetCommandMessageToServer();
                }
                else
                {
                    SendMotionMessageToServer();
                }
            }
        }

        /// <summary>
        /// Appends predicted samples by integrating position and rotation forward with constant
        /// velocities. For example, a duration of 1 s at 0.1 s gives 10 samples spaced 100 ms
        /// apart.
        /// </summary>
        public void ConstructExtrapolationSimulation(Vector3 linearVelocity, Vector3 angularVelocity, float timeInterval, float duration)
        {
            DynamicsClientPlayerMotion extrapolatedDynamicsClientPlayerMotion = default;

            // The start is the current pose of the Dynamics, not the newest queued sample. The
            // given velocities stay constant over every step.
            LiteMotion liteMotion = default;
            liteMotion.Position = this.Dynamics.Position;
            liteMotion.Rotation = this.Dynamics.Rotation;
            liteMotion.Velocity = linearVelocity;
            liteMotion.AngularVelocity = angularVelocity;

            // Times start at now, and each step adds its interval before the sample is stored, so
            // the first sample lies one interval ahead.
            ulong physicsServerTimeMs = SyncMultiplayerSingleton.Instance.GetServerTimeMs();

            int physicsFrame = 0;
            // If the duration is shorter than timeInterval, no steps are run.
            int nbSimulationSteps = (int)(duration / timeInterval);
            // Truncates to whole milliseconds; for example 0.0166 s becomes 16 ms, so sample times
            // drift slightly from the float step.
            ulong timeIntervalMs = (ulong)(timeInterval * Constants.SToMS);
            for (int i = 0; i < nbSimulationSteps; ++i)
            {
                liteMotion.Position = liteMotion.Position + liteMotion.GetVector(linearVelocity * timeInterval);
                // The rotation advances by the angular velocity over one interval, converting
                // between the Unity engine and Mathematics quaternion types for the call.
                liteMotion.Rotation = (Quaternion)MathUtils.Rotate((quaternion)liteMotion.Rotation, (float3)angularVelocity, timeInterval);

                // The same motion struct is reused and overwritten on each step before it goes
                // into the new list entry.
                extrapolatedDynamicsClientPlayerMotion.SetLiteMotion(liteMotion);

                // The frame increment is truncated: an interval of 0.1 s with FixedDeltaTime 0.02
                // s adds 5, while an interval shorter than FixedDeltaTime adds 0.
                physicsServerTimeMs += timeIntervalMs;
                // Adds the step in seconds divided by FixedDeltaTime, which is also in seconds.
                physicsFrame += (int)(timeInterval / CommonDOTSManager.Instance.FixedDeltaTime);
                // The same time is passed in both time slots, and the Dynamics is null, unlike
                // received entries, which pass this.Dynamics.
                DynamicsClientPlayerMotionTime dynamicsClientPlayerMotionTime = new DynamicsClientPlayerMotionTime(physicsFrame,
                                                                                                                   physicsServerTimeMs,
                                                                                                                   physicsServerTimeMs,
                                                                                                                   extrapolatedDynamicsClientPlayerMotion,
                                                                                                                   null);

                // Predicted samples go after any received ones, and later pruning removes them
                // like any other entry, except the newest.
                _dynamicsClientPlayerMotionTimeList.Add(dynamicsClientPlayerMotionTime);
            }
        }

        /// <summary>
        /// Set to null by Dispose; OnImportUpdateSystemEventHandler checks for this and logs
        /// instead of throwing.
        /// </summary>
        private Dynamics _dynamics;

        /// <summary>
        /// Keeps the last 10 target command intervals; MaxTimeIntervalBetweenPackets reads the
        /// largest.
        /// </summary>
        private ValueRecorder _timeIntervalBetweenPacketsRecorder = new ValueRecorder(10, false);

        /// <summary>
        /// False by default, so a local car sends motion messages unless this is switched on.
        /// </summary>
        private bool _useTargetCommandToSynchronizeRemotely = false;

        private ClientPlayerMessage _brokenPartMessage;
        /// <summary>
        /// Shared by the motion, locked-motion and target-command sends, and reset to 0 by
        /// Initialize.
        /// </summary>
        private ulong _lastMessageSentPhysicsServerTimeMs;

        private LockedMotionClientPlayerMessage _lockedMotionMessage;
        private MotionClientPlayerMessage _motionMessage;
        private MotionReinitializedClientPlayerMessage _motionReinitializedMessage;
        private TargetCommandClientPlayerMessage _targetCommandMessage;

        /// <summary>
        /// Running byte totals held in int. Only Initialize resets them.
        /// </summary>
        private int _messagesSentSize;
        private int _messagesReceivedSize;

        /// <summary>
        /// Held in arrival order, with the newest sample last; pruning relies on that order to keep
        /// the final entry.
        /// </summary>
        private List<DynamicsClientPlayerMotionTime> _dynamicsClientPlayerMotionTimeList = new List<DynamicsClientPlayerMotionTime>();
        /// <summary>
        /// Kept as a field so that pruning reuses one list instead of allocating on every update.
        /// </summary>
        private List<DynamicsClientPlayerMotionTime> _dynamicsClientPlayerMotionTimeListTemp = new List<DynamicsClientPlayerMotionTime>();
    }

}
