/*
 * Single access point that forwards each account operation to a new request object. Every method
 * builds the matching request from its arguments and returns the Task from Perform without
 * awaiting it. The caller therefore awaits the reply and sees any exception at that point. No
 * request object is kept or reused between calls, and the only state held here is JwtToken, which
 * none of these methods read or write.
 */
using System.Threading.Tasks;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Entry point of the account service: keeps the session token of the signed-in account and
    /// sends each account request, handing back its reply.
    /// </summary>
    public sealed class DorvoliaService : TrueSingleton<DorvoliaService>
    {
        /// <summary>
        /// Session token from login or account creation; empty when no account is signed in.
        /// </summary>
        public string JwtToken { get; set; } = string.Empty;

        /// <summary>
        /// The token is passed in explicitly, not read from JwtToken.
        /// </summary>
        public Task<ServiceResponse<ValidateTokenResponseDTO, TokenInfoRequest.TokenInfoError>> TokenInfo(string token)
            => new TokenInfoRequest(token).Perform();

        /// <summary>
        /// Unlike the other methods, this returns the bare DTO with no error enum, so its signature
        /// gives callers no mapped failure code.
        /// </summary>
        public Task<DorvoliaBaseResponseDTO> SendAnalytics(string jsonBody)
            => new SendAnalyticsRequest(jsonBody).Perform();

        public Task<ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginRequest.InGameLoginError>> InGameLogin(ILoginRequest request)
            => new InGameLoginRequest(request).Perform();

        /// <summary>
        /// It takes both a token and a login request and hands them to AccountLinkingRequest in
        /// that order.
        /// </summary>
        public Task<ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingRequest.AccountLinkingError>> LinkAccount(string token, ILoginRequest request)
            => new AccountLinkingRequest(token, request).Perform();

        public Task<ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateRequest.AuthenticateUserError>> AuthenticateUser(AuthenticateRequestDTO request)
            => new AuthenticateRequest(request).Perform();

        public Task<ServiceResponse<CreateUserResponseDTO, CreateUserRequest.CreateUserError>> CreateUser(CreateUserRequestDTO request)
            => new CreateUserRequest(request).Perform();

        public Task<ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailRequest.AvailableMailError>> IsEmailAvailable(string email)
            => new AvailableMailRequest(email).Perform();

        public Task<ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameRequest.AvailableUsernameError>> IsUsernameAvailable(string username)
            => new AvailableUsernameRequest(username).Perform();

        /// <summary>
        /// This method and ResendConfirmationEmail take a bare address string, whereas
        /// RequestPasswordReset wraps the address in a PasswordResetRequestDTO.
        /// </summary>
        public Task<ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationRequest.AccountConfirmationVerificationError>> IsAccountConfirmed(string email)
            => new AccountConfirmationVerificationRequest(email).Perform();

        public Task<ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationRequest.SendConfirmationError>> ResendConfirmationEmail(string email)
            => new SendConfirmationRequest(email).Perform();

        public Task<ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetRequest.PasswordResetError>> RequestPasswordReset(PasswordResetRequestDTO request)
            => new PasswordResetRequest(request).Perform();

        public Task<ServiceResponse<ValidateEmailFormatResponseDTO, ValidateEmailFormatRequest.ValidateEmailFormatError>> ValidateEmailFormat(ValidateEmailFormatRequestDTO request)
            => new ValidateEmailFormatRequest(request).Perform();

        /// <summary>
        /// The reply DTO is also returned as the payload on a 400, so callers can read the failed
        /// rules from it even when an error comes back.
        /// </summary>
        public Task<ServiceResponse<ValidatePasswordRequirementsResponseDTO, ValidatePasswordRequirementsRequest.ValidatePasswordRequirementsError>> ValidatePasswordRequirements(ValidatePasswordRequirementsRequestDTO request)
            => new ValidatePasswordRequirementsRequest(request).Perform();

        public Task<ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthRequest.ValidateDateOfBirthError>> ValidateDateOfBirth(ValidateDateOfBirthRequestDTO request)
            => new ValidateDateOfBirthRequest(request).Perform();
    }
}
