/*
 * Constants for the internal message types. They share the low seven bits of the type byte with
 * application types 11 to 127. Connection and PlayerId share a value: Connection is only sent and
 * PlayerId is only parsed, so each direction keeps its own mapping.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    /// <summary>
    /// Internal message types
    /// </summary>
    internal class MessageType
    {
        /// <summary>
        /// Acknowledgment
        /// </summary>
        internal const byte Acknowledge = 0;
        /// <summary>
        /// First message sent by the client to begin the connection process: creates a player
        /// </summary>
        internal const byte Connection = 1;
        /// <summary>
        /// Server response: send player's id to the client
        /// </summary>
        internal const byte PlayerId = 1;
        /// <summary>
        /// Server server time responses
        /// </summary>
        internal const byte ServerTime = 2;

        internal const byte KeepAlivePing = 3;
        internal const byte KeepAlivePong = 4;

        private MessageType()
        {
        }
    }
}
