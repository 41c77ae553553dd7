/*
 * Error reply whose message is a plain string, adding no fields of its own.
 */
using System;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class DorvoliaBaseErrorResponseDTO : AbstractDorvoliaBaseErrorResponseDTO<string>
    {
    }
}
