/*
 * Final state with no menu: it calls RequestStateEnd right after the base entry logic.
 */
namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaEndFSMState : IMyDorvoliaFSMState
    {
        public MyDorvoliaEndFSMState(MyDorvoliaFiniteStateMachine parentFsm) : base(parentFsm, MyDorvoliaStates.End) {}

        public override void OnEnterState()
        {
            base.OnEnterState();
            
            RequestStateEnd();
        }
    }
}
