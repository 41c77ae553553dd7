using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Reply of the minimal age check; a refusal carries the code and reason of the failed rule.
    /// </summary>
    [Serializable]
    public class ValidateDateOfBirthResponseDTO : AbstractDorvoliaBaseResponseDTO<ValidateDateOfBirthResponseData>
    {
        public string Code => data?.code;
        public string Reason => data?.reason;
    }

    [Serializable]
    public class ValidateDateOfBirthResponseData
    {
        public string code;
        public string reason;
    }
}
