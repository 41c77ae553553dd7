/*
 * Generic error reply shape: a success flag and a message of type OutputType.
 */
using System;
namespace Drasario.GCU3.Network
{
    [Serializable]
    public class AbstractDorvoliaBaseErrorResponseDTO<OutputType>
    {
        public bool success;
        public OutputType message;
    }
}
