/*
 * Encodes physics content as a one-byte length followed by the bytes, in an array taken from
 * ByteArrayPools, and picks the reliable or unreliable physics type.
 */
using System;
using Drasario.Libraries.RealTimeNetwork;

namespace Drasario.Core.RealTimeNetwork
{
    public struct PhysicsOutMessage : IOutMessage
    {
        private byte[] _content;
        private bool _reliable;
        public PhysicsOutMessage(byte[] content, bool reliable)
        {
            _content = content;
            _reliable = reliable;
        }
        public byte[] ToBytes()
        {
            var contentLength = _content.Length;
            var rawMessage = TrueSingleton<ByteArrayPools>.Instance.Get(1 + contentLength);
            // Convert.ToByte throws OverflowException for content longer than 255 bytes, so a
            // physics payload must fit in one length byte.
            rawMessage[0] = Convert.ToByte(contentLength);
            Array.Copy(_content, 0, rawMessage, 1, contentLength);
            return rawMessage;
        }

        public byte Type()
        {
            return _reliable ? MessageType.PHYSICS_RELIABLE : MessageType.PHYSICS_UNRELIABLE;
        }
    }
}
