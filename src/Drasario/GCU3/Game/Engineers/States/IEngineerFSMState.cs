/*
 * Base class for engineer FSM states: it binds each state to its engineer and, on every entry,
 * sets the engineer's animation motion from the state's StateId. StrippableMaximumLog is marked
 * Conditional, so its calls, and the evaluation of their arguments, are removed unless
 * GCU3ENGINEERFSM_MAXIMUM_VERBOSITY is defined.
 */
using System.Diagnostics;
using Drasario.Core.FiniteStateMachine;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers.States
{
    public abstract class IEngineerFSMState : IFSMState
    {
        private GCU3Engineer _engineer;
        protected GCU3Engineer Engineer => _engineer;

        protected IEngineerFSMState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue) :
            base(stateId, nextStateId)
        {
            _engineer = engineer;
        }

        public override void Delete()
        {
            _engineer = null;
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            Engineer.AnimationHandler.SetMotion(StateId);
        }

         public override void OnExitState()
        {
            base.OnExitState();
        }

        [Conditional("GCU3ENGINEERFSM_MAXIMUM_VERBOSITY")]
        public void StrippableMaximumLog(string log)
        {
            var fullLog = $"[{Time.frameCount}] {GetType().Name}: {log}";
            UnityEngine.Debug.Log(fullLog, Engineer);
        }
    }
}
