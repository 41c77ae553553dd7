/*
 * Menu state for an already signed-in player: entering it activates the shared menus container,
 * and continuing moves to End.
 */
namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaLoggedInFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaLoggedInMenu>
    {
        public MyDorvoliaLoggedInFSMState(MyDorvoliaFiniteStateMachine parentFsm) : base(parentFsm, MyDorvoliaStates.LoggedIn, MyDorvoliaStates.End)
        {
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            ParentFsm.MyDorvoliaMenusContainer.gameObject.SetActive(true);
        }

        protected override void OnContinueRequested()
        {
            TransitionTo(MyDorvoliaStates.End);
        }
    }
}
