/*
 * New-account step that copies the menu's password into the shared form context and moves on to
 * terms and conditions.
 */
using System;
using Drasario.Common;
using Drasario.GCU3.Save;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaNewAccountPasswordFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaNewAccountPasswordMenu>
    {
        private MyDorvoliaFormContext _formContext;

        public MyDorvoliaNewAccountPasswordFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) 
            : base(parentFsm, MyDorvoliaStates.NewAccount_Password, MyDorvoliaStates.NewAccount_Username)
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
            try
            {
                // If reading the password throws PasswordNotIdenticalException, the assignment and
                // the transition are both skipped. The player stays on this step and the only
                // record is a log line.
                _formContext.Password = AssociatedMenu.Password;

                TransitionTo(MyDorvoliaStates.TermsAndConditions);
            }
            catch (PasswordNotIdenticalException)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"The passwords aren't identical!");
            }
        }
    }
}
