using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Error response whose message gives a machine code and a readable reason.
    /// </summary>
    [Serializable]
    public class DorvoliaCodeReasonErrorResponseDTO : AbstractDorvoliaBaseErrorResponseDTO<DorvoliaCodeReasonDTO>
    {
    }

    [Serializable]
    public class DorvoliaCodeReasonDTO
    {
        public string code;
        public string reason;
    }
}
