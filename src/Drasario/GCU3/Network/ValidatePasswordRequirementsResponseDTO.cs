using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Reply of the password check; a refusal lists every failed rule, a code and a reason each.
    /// </summary>
    [Serializable]
    public class ValidatePasswordRequirementsResponseDTO : AbstractDorvoliaBaseErrorResponseDTO<DorvoliaCodesReasonsDTO>
    {
        public string[] Codes => message?.codes ?? Array.Empty<string>();
        public string[] Reasons => message?.reasons ?? Array.Empty<string>();
    }

    [Serializable]
    public class DorvoliaCodesReasonsDTO
    {
        public string[] codes;
        public string[] reasons;
    }
}
