/*
 * Generic reply shape: a success flag and a data payload of type OutputType.
 */
using System;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class AbstractDorvoliaBaseResponseDTO<OutputType>
    {
        public bool success;
        public OutputType data;
    }
}
