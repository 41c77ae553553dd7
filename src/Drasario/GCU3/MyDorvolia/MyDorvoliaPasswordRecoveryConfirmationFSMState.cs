/*
 * Shown after a password-recovery request: entering fills the menu with the email held in the
 * shared form context, and continuing returns to the existing-account sign-in.
 */
namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaPasswordRecoveryConfirmationFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaPasswordRecoveryConfirmationMenu>
    {
        private MyDorvoliaFormContext _formContext;
        
        internal MyDorvoliaPasswordRecoveryConfirmationFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext)
            : base(parentFsm, MyDorvoliaStates.PasswordRecoveryConfirmation, MyDorvoliaStates.PasswordRecovery)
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

            // Reads the address at entry time, so it shows whatever the email or recovery step
            // last stored.
            AssociatedMenu.SetEmail(_formContext.Email);
        }

        protected override void OnContinueRequested()
        {
            TransitionTo(MyDorvoliaStates.ExistingAccount);
        }
    }
}
