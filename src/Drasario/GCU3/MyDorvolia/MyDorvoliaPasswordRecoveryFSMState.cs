/*
 * The password-recovery step of the flow's state machine. On entry it fills the menu with the
 * email remembered in the shared form context. On continue it asks the service to send a reset.
 * Only a successful request stores the email and moves to the confirmation state. A network
 * failure shows a menu error, and a functional failure is only logged, so the user stays here.
 */
using Drasario.Common;
using Drasario.GCU3.Network;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaPasswordRecoveryFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaPasswordRecoveryMenu>
    {
        private MyDorvoliaFormContext _formContext;

        internal MyDorvoliaPasswordRecoveryFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) : base(parentFsm, MyDorvoliaStates.PasswordRecovery, MyDorvoliaStates.ExistingAccount)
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

            // The form context supplies the address from earlier steps, so the user need not
            // retype it.
            AssociatedMenu.SetEmailInputField(_formContext.Email);
        }

        /// <summary>
        /// async void, so the state machine doesn't wait for the service reply before returning.
        /// </summary>
        protected override async void OnContinueRequested()
        {
            var requestDTO = new PasswordResetRequestDTO()
            {
                email = AssociatedMenu.Email
            };
            var serviceResponse = await DorvoliaService.Instance.RequestPasswordReset(requestDTO);

            if (serviceResponse.IsNetworkError)
            {
                AssociatedMenu.NotifyNetworkError();
            }
            else if (!serviceResponse.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to request a password reset: {serviceResponse.FunctionalErrorCode}");
            }
            else
            {
                IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"Successfully request a password reset.");
                // The address actually sent is stored, so the confirmation state shows the email
                // the reset went to.
                _formContext.Email = requestDTO.email;
                TransitionTo(MyDorvoliaStates.PasswordRecoveryConfirmation);
            }
        }
    }
}
