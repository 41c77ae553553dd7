/*
 * Outgoing application message whose serialized form is the caller's content array, returned as
 * is. The type byte is added by the sender when it frames the packet.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    /// <summary>
    /// An application message from client to server
    /// </summary>
    internal struct ApplicationOutMessage : OutMessage
    {
        public byte Type
        {
            get
            {
                return _type;
            }
        }

        private byte _type;

        private byte[] _content;

        public ApplicationOutMessage(byte type, byte[] content)
        {
            _type = type;
            _content = content;
        }

        public byte[] Serialize()
        {
            return _content;
        }
    }
}
