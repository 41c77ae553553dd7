/*
 * Base for all parsed incoming messages; the constructor chosen sets reliability. Only reliable
 * messages carry a remote sequence number, which RealTimeClient acknowledges and uses for
 * ordering. Unreliable messages report a sequence number of 0.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    internal abstract class InMessage : IMessage
    {
        public abstract byte Type
        {
            get;
        }

        public bool Reliable
        {
            get
            {
                return _reliable;
            }
        }

        public uint RemoteSequenceNumber
        {
            get
            {
                return _remoteSequenceNumber;
            }
        }

        private bool _reliable;

        private uint _remoteSequenceNumber;

        public InMessage()
        {
            _reliable = false;
        }

        public InMessage(uint remoteSequenceNumber)
        {
            _reliable = true;
            _remoteSequenceNumber = remoteSequenceNumber;
        }
    }
}
