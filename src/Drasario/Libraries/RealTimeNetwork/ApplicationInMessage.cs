/*
 * Application-level message received from the server, holding the parsed type byte and payload
 * bytes. The constructor used decides reliability: the one taking a remote sequence number marks
 * the message reliable through InMessage, and the other leaves it unreliable.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using Drasario.Common;

    /// <summary>
    /// An application message from server to client
    /// </summary>
    internal class ApplicationInMessage : InMessage
    {
        public override byte Type
        {
            get
            {
                return _type;
            }
        }

        public byte[] Content
        {
            get
            {
                return _content;
            }
        }

        private byte _type;

        private byte[] _content;

        public ApplicationInMessage(byte type, byte[] content)
        {
            _type = type;
            _content = content;
        }

        public ApplicationInMessage(byte type, byte[] content, uint remoteSequenceNumber) : base(remoteSequenceNumber)
        {
            _type = type;
            _content = content;
        }
    }
}
