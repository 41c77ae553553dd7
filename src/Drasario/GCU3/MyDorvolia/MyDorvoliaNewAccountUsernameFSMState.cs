/*
 * New-account step: on continue, it stores the menu's username in the shared form context, where
 * the create-account state later sends it, and moves to the password step.
 */
namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaNewAccountUsernameFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaNewAccountUsernameMenu>
    {
        private MyDorvoliaFormContext _formContext;
        
        public MyDorvoliaNewAccountUsernameFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) 
            : base(parentFsm, MyDorvoliaStates.NewAccount_Username, MyDorvoliaStates.NewAccount_DateOfBirth)
        {
            _formContext = formContext;
        }

        public override void Delete()
        {
            _formContext = null;

            base.Delete();
        }

        protected override void OnContinueRequested()
        {
            _formContext.Username = AssociatedMenu.Username;
            TransitionTo(MyDorvoliaStates.NewAccount_Password);
        }
    }
}
