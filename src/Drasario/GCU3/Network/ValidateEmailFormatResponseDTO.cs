using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Reply of the e-mail format check; a refusal carries the code and reason of the failed rule.
    /// </summary>
    [Serializable]
    public class ValidateEmailFormatResponseDTO : DorvoliaCodeReasonErrorResponseDTO
    {
        public string Code => message?.code;
        public string Reason => message?.reason;
    }
}
