/*
 * Gives every MyDorvolia state a reference back to its machine and a typed state id, which is also
 * handed to the core state as its integer id. TransitionTo asks that machine to switch states and
 * logs the outcome. Delete drops the machine reference before the base cleanup runs.
 */
namespace Drasario.GCU3.MyDorvolia
{
    using Drasario.Common;

    /// <summary>
    /// Base for every state in the MyDorvolia machine. It passes the enum value to the core FSM as
    /// its integer id.
    /// </summary>
    internal abstract class IMyDorvoliaFSMState : Core.FiniteStateMachine.IFSMState 
    {
        #region Variables
        private MyDorvoliaFiniteStateMachine _parentFsm = default;
        /// <summary>
        /// Holds INVALID until the constructor stores the real id.
        /// </summary>
        private MyDorvoliaStates _stateId = MyDorvoliaStates.INVALID;
        #endregion

        #region Properties
        protected MyDorvoliaFiniteStateMachine ParentFsm => _parentFsm;
        internal MyDorvoliaStates StateId => _stateId;
        #endregion

        #region Constructor
        internal IMyDorvoliaFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaStates stateId) : base((int)stateId)
        {
            _parentFsm = parentFsm;
            _stateId = stateId;
        }
        #endregion

        #region Functions
        public override void Delete()
        {
            _parentFsm = null;
            base.Delete();
        }

        /// <summary>
        /// The request goes through the parent machine. A failure is only logged as an error:
        /// nothing is retried and nothing is returned to the caller.
        /// </summary>
        protected void TransitionTo(MyDorvoliaStates stateId)
        {
            bool isStateTransitionSucceeded = ParentFsm.TryTransitionToState(stateId);
            if (!isStateTransitionSucceeded)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to transition from {StateId} to {stateId} state.");
                return;
            }

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"Successfully transition from {StateId} to {stateId} state");
        }
        #endregion
    }
}
