/*
 * The step shown after email verification. On entry it shows the form's email and listens for
 * skip. Continue moves to account linking. Skip clears the JWT held in the form context and in the
 * service, then ends the flow.
 */
using Drasario.GCU3.Network;
using UnityEngine;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaVerifyEmailValidationFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaVerifyEmailMenu>
    {
        private MyDorvoliaFormContext _formContext;

        public MyDorvoliaVerifyEmailValidationFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) : base(parentFsm, MyDorvoliaStates.VerifyEmailValidation, MyDorvoliaStates.INVALID)
        {
            _formContext = formContext;
        }

        public override void Delete()
        {
            _formContext = null;
            if (AssociatedMenu != null)
            {
                // The menu can be gone during teardown, hence the null check before unsubscribing.
                AssociatedMenu.SkipRequested -= OnSkipRequested;
            }
            
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            AssociatedMenu.SetEmail(_formContext.Email);
            // Each entry adds this handler, and Delete removes it.
            AssociatedMenu.SkipRequested += OnSkipRequested;
        }
        protected override void OnContinueRequested()
        {   
            TransitionTo(MyDorvoliaStates.LinkAccount);
        }

        private void OnSkipRequested()
        {
            // Both copies of the token are cleared so that neither the form nor later service
            // calls still carry it.
            _formContext.JwtToken = string.Empty;
            DorvoliaService.Instance.JwtToken = string.Empty;

            TransitionTo(MyDorvoliaStates.End);
        }
    }
}
