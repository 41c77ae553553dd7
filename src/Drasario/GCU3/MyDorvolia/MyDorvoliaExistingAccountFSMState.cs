/*
 * Signs in an existing account with the email already in the form context and the password typed
 * into this menu. The forgotten-password handler is added on enter and removed on exit, so the
 * recovery link only works while this state is active. On continue, the password is stored in the
 * shared context and an authentication request is sent. The response then splits three ways. A
 * network error is reported on the menu. Success stores the token and moves to account linking.
 * Any other failure is either shown as invalid credentials or, for the remaining error codes, only
 * logged.
 */
using Drasario.Common;
using Drasario.GCU3.Network;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaExistingAccountFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaExistingAccountMenu>
    {
        private MyDorvoliaFormContext _formContext;

        public MyDorvoliaExistingAccountFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) : base(parentFsm, MyDorvoliaStates.ExistingAccount, MyDorvoliaStates.Email)
        {
            _formContext = formContext;
        }

        public override void Delete()
        {
            _formContext = null;

            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            AssociatedMenu.ForgottenPasswordRequest += OnForgottenPasswordRequested;
        }

        public override void OnExitState()
        {
            AssociatedMenu.ForgottenPasswordRequest -= OnForgottenPasswordRequested;

            base.OnExitState();
        }

        private void OnForgottenPasswordRequested()
        {
            TransitionTo(MyDorvoliaStates.PasswordRecovery);
        }
        
        protected override async void OnContinueRequested()
        {
            // Saved before the request so the value stays in the context even when authentication
            // fails.
            _formContext.Password = AssociatedMenu.Password;

            AuthenticateRequestDTO loginRequest = new AuthenticateRequestDTO() { email = _formContext.Email, password = _formContext.Password };
            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"Try to Authenticate with email={loginRequest.email}.");
            ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateRequest.AuthenticateUserError> result = 
                await DorvoliaService.Instance.AuthenticateUser(loginRequest);

            if (result.IsNetworkError)
            {
                AssociatedMenu.NotifyNetworkError();
            }
            else
            {
                if (result.IsSuccess)
                {
                    // Here the token comes from the response's data field. The create-account
                    // state reads Token from its own response type instead.
                    _formContext.JwtToken = result.Response.data;
                    DorvoliaService.Instance.JwtToken = _formContext.JwtToken;

                    // Linking reads _formContext.JwtToken, so both token copies must be set before
                    // this transition.
                    TransitionTo(MyDorvoliaStates.LinkAccount);
                }
                else
                {
                    if (result.FunctionalErrorCode == AuthenticateRequest.AuthenticateUserError.INVALID_CREDENTIALS)
                    {
                        // Error, password or email is incorrect
                        AssociatedMenu.NotifyInvalidCreditentials();
                    }
                    else
                    {
                        // For these error codes the player stays on this menu and sees no message;
                        // only the log records the code.
                        IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(
                            GetType().Name,
                            $"Failed to authentificate the user: {result.FunctionalErrorCode}");
                    }
                }
            }
        }
    }
}
