using System;
using System.Collections.Generic;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Vehicle
{
    /// <summary>
    /// A car's network message through the game's serializer: the locked motion message fills its fixed buffer (48 bytes:
    /// its type, its player's id and time first), the wrapper sends it, and the receiving side reads its type and id back.
    /// </summary>
    [Collection("Engine")]
    public class NetworkMessageTests
    {
        [Fact]
        public void LockedMotionMessageFillsItsBufferAndIsReadBackOnReceipt()
        {
            var wrapper = new Loopback();
            var logs = new List<string>();
            Application.LogCallback onLog = (condition, stackTrace, type) => logs.Add(condition);
            Application.logMessageReceived += onLog;
            SyncMultiplayerSingleton.Instance.SetWrapper(wrapper);
            try
            {
                using var message = new LockedMotionClientPlayerMessage(7) { Time = 123456 };
                SyncMultiplayerSingleton.Instance.SendMessage(message);

                Assert.Equal(48, wrapper.Sent.Length);
                var reader = new SerializationReader(wrapper.Sent);
                Assert.Equal((byte)NetworkClientPlayerMessageType.LockedMotion, reader.ReadByte());
                Assert.Equal(7, reader.ReadByte());
                Assert.Equal(123456UL, reader.ReadUInt64());
                // Received, its type and id are read: no car of player 7 here, so it is ignored.
                Assert.Contains(logs, log => log.Contains("Ignore message (type 0) the player 7 has not been created"));
            }
            finally
            {
                SyncMultiplayerSingleton.Instance.SetWrapper(null);
                Application.logMessageReceived -= onLog;
            }
        }

        /// <summary>A connected network that hands each message sent back as received.</summary>
        private sealed class Loopback : ISyncMultiplayerWrapper
        {
            public byte[] Sent;
            public bool IsConnected => true;
            public ulong PingInMilliseconds => 0;
            public ulong ServerTime => 0;
            public event Action<byte, byte[]> PhysicsMessageReceivedHandler;

            public void SendMessage(byte[] message, bool isReliable)
            {
                Sent = (byte[])message.Clone();
                PhysicsMessageReceivedHandler?.Invoke(0, Sent);
            }

            public void ExtrapolationError(byte clientId) { }
        }
    }
}
