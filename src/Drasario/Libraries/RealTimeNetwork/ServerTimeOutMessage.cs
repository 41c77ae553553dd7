/*
 * Time request sent to the server. Its content is only the client's local creation time as eight
 * bytes, which comes back as the first field of ServerTimeInMessage.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    /// <summary>
    /// A server time message from client to server
    /// </summary>
    internal class ServerTimeOutMessage : OutMessage
    {
        public byte Type
        {
            get
            {
                return MessageType.ServerTime;
            }
        }

        private ulong _localCreationTime;

        public ServerTimeOutMessage(ulong localCreationTime)
        {
            _localCreationTime = localCreationTime;
        }

        public byte[] Serialize()
        {
            return NoGarbageBitConverter.GetBytes(_localCreationTime);
        }
    }
}
