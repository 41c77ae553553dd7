/*
 * The terms step of the flow's state machine. On continue it copies the newsletter toggle into the
 * shared form context and moves to account creation.
 */
namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaTermsAndConditionFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaTermsAndConditionMenu>
    {
        private MyDorvoliaFormContext _formContext;

        public MyDorvoliaTermsAndConditionFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) : base(parentFsm, MyDorvoliaStates.TermsAndConditions, MyDorvoliaStates.NewAccount_Password)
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
            // The choice is read only at continue, so toggling without continuing stores nothing.
            _formContext.ReceiveNewletter = AssociatedMenu.ReceiveNewsletterToggled;

            TransitionTo(MyDorvoliaStates.CreateNewAccount);
        }
    }
}
