using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Reply of the token validation: the details of the token's account.
    /// </summary>
    [Serializable]
    public class ValidateTokenResponseDTO : AbstractDorvoliaBaseResponseDTO<TokenDetailsDTO>
    {
    }
}
