/*
 * First new-account step: on continue, it copies the menu's date into the shared form context and
 * moves to the username step.
 */
namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaNewAccountDateOfBirthFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaNewAccountDateOfBirthMenu>
    {
        private MyDorvoliaFormContext _formContext;

        public MyDorvoliaNewAccountDateOfBirthFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) : base(parentFsm, MyDorvoliaStates.NewAccount_DateOfBirth, MyDorvoliaStates.Email)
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
            // The create-account state later formats this value as a zero-padded year-month-day
            // string.
            _formContext.DateOfBirth = AssociatedMenu.DateOfBirth;

            TransitionTo(MyDorvoliaStates.NewAccount_Username);
        }
    }
}
