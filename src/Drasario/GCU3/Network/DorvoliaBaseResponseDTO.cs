using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Response whose payload is plain text (a session token, or a message).
    /// </summary>
    [Serializable]
    public class DorvoliaBaseResponseDTO : AbstractDorvoliaBaseResponseDTO<string>
    {
    }
}
