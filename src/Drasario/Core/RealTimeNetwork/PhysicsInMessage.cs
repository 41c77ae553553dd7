/*
 * Decodes a received physics message laid out as sender id, one-byte content length, then the
 * content. The content is copied into an array taken from the shared ByteArrayPools instance, so
 * the caller must have checked the length first.
 */
using System;
using Drasario.Libraries.RealTimeNetwork;
using UnityEngine;

namespace Drasario.Core.RealTimeNetwork
{
    public struct PhysicsInMessage
    {
        private byte _senderPlayerId;
        private byte[] _content;


        public byte SenderPlayerId => _senderPlayerId;
        public byte[] Content => _content;

        public PhysicsInMessage(byte[] rawMessage)
        {
            _senderPlayerId = rawMessage[0];
            var contentLength = rawMessage[1];
            _content = TrueSingleton<ByteArrayPools>.Instance.Get(contentLength);
            Array.Copy(rawMessage, 2, _content, 0, contentLength);

        }
    }
}
