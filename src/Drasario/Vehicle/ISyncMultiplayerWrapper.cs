/*
 * Network layer contract: connection status, ping and server time, sending byte-array messages
 * reliably or not, and an event that delivers a byte together with a payload.
 */
using System;

namespace Drasario.Vehicle
{
    public interface ISyncMultiplayerWrapper
    {
        bool IsConnected { get; }
        ulong PingInMilliseconds { get; }
        ulong ServerTime { get; }

        event Action<byte, byte[]> PhysicsMessageReceivedHandler;

        void SendMessage(byte[] message, bool isReliable);
        void ExtrapolationError(byte clientId);
    }
}
