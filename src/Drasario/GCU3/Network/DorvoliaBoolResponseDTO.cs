using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Response whose payload is a yes/no answer (availability, confirmation, linking).
    /// </summary>
    [Serializable]
    public class DorvoliaBoolResponseDTO : AbstractDorvoliaBaseResponseDTO<bool>
    {
    }
}
