/*
 * Byte codes for the engine's own messages, all below EngineRealTimeClient's application bound of
 * 21.
 */
using UnityEngine;

namespace Drasario.Core.RealTimeNetwork
{
    public class MessageType
    {
        public const byte CONNECTION              = 11;
        public const byte GAME_INFO               = 11;
        public const byte PLAYER_CONNECTED        = 12;
        public const byte PLAYER_DISCONNECTED     = 13;
        public const byte PHYSICS_UNRELIABLE      = 14;
        public const byte PHYSICS_RELIABLE        = 15;

    }
}
