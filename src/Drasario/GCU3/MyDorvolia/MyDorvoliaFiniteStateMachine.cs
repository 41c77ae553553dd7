/*
 * Builds and owns the state machine that drives the MyDorvolia sign-in, account-creation,
 * password-recovery and account-linking menus. The constructor creates one MyDorvoliaFormContext
 * and hands it to every state that reads or writes form data. It then registers fourteen states
 * and the transitions allowed between them, and initializes and starts the inner machine at
 * defaultStateId. Update forwards elapsed time to the inner machine. TryTransitionToState and
 * TryTransitionToPreviousState change the active state and keep a one-step history in
 * _previousState. Dispose stops and deletes the inner machine and drops every reference, so no
 * other member may be called afterwards.
 */
using System;
using Drasario.Common;
using Drasario.Core.FiniteStateMachine;
using Drasario.GCU3;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// The FSM used to manage the MyDorvolia authentification and account creation.
    /// It handle the various menus and what should be shown to the player
    /// </summary>
    internal sealed class MyDorvoliaFiniteStateMachine : IDisposable
    {
        /// <summary>
        /// Generic machine keyed by int ids; every MyDorvoliaStates value is cast to int on the way
        /// in and back on the way out.
        /// </summary>
        private FiniteStateMachine   _fsm;

        private MyDorvoliaMenusContainer _myDorvoliaMenusContainer;
        private PlaystationLinkPlatformSettings _playstationLinkPlatformSettings;
        
        // FSM context
        private MyDorvoliaFormContext _formContext;

        internal MyDorvoliaMenusContainer MyDorvoliaMenusContainer => _myDorvoliaMenusContainer;
        internal bool IsRunning                              => _fsm.IsRunning;
        internal IFSMState CurrentState                      => _fsm.ActiveState;

        /// <summary>
        /// One-step history used by TryTransitionToPreviousState; it stays INVALID until the first
        /// TryTransitionToState call.
        /// </summary>
        private MyDorvoliaStates _previousState = MyDorvoliaStates.INVALID;

        public MyDorvoliaFiniteStateMachine(MyDorvoliaMenusContainer myDorvoliaMenusContainer, 
            PlaystationLinkPlatformSettings playstationLinkPlatformSettings,
            MyDorvoliaStates defaultStateId = MyDorvoliaStates.INVALID)
        {
            // The constructor reads _fsm, so it is created before any state is built.
            _fsm = new FiniteStateMachine((int)defaultStateId, 8);
            _myDorvoliaMenusContainer = myDorvoliaMenusContainer;
            _playstationLinkPlatformSettings = playstationLinkPlatformSettings;

            // A single instance shared by every form state, so a value entered on one menu (email,
            // date of birth, username, password) is visible to all later states.
            _formContext = new MyDorvoliaFormContext();

            // Each state gets this machine so it can reach the menus container and request
            // transitions.
            MyDorvoliaAutoLoginFSMState autoLoginFSMState = new MyDorvoliaAutoLoginFSMState(this, _playstationLinkPlatformSettings);
            MyDorvoliaEmailFSMState emailFSMState = new MyDorvoliaEmailFSMState(this, _formContext);
            MyDorvoliaExistingAccountFSMState existingAccountFSMState = new MyDorvoliaExistingAccountFSMState(this, _formContext);
            MyDorvoliaPasswordRecoveryFSMState passwordRecoveryFSMState = new MyDorvoliaPasswordRecoveryFSMState(this, _formContext);
            MyDorvoliaPasswordRecoveryConfirmationFSMState passwordRecoveryConfirmationFSMState = new MyDorvoliaPasswordRecoveryConfirmationFSMState(this, _formContext);
            MyDorvoliaNewAccountDateOfBirthFSMState newAccountDateOfBirthFSMState = new MyDorvoliaNewAccountDateOfBirthFSMState(this, _formContext);
            MyDorvoliaNewAccountUsernameFSMState newAccountUsernameFSMState = new MyDorvoliaNewAccountUsernameFSMState(this, _formContext);
            MyDorvoliaNewAccountPasswordFSMState newAccountPasswordFSMState = new MyDorvoliaNewAccountPasswordFSMState(this, _formContext);
            MyDorvoliaCreateAccountFSMState createAccountFSMState = new MyDorvoliaCreateAccountFSMState(this, _formContext);
            MyDorvoliaTermsAndConditionFSMState termsAndConditionFSMState = new MyDorvoliaTermsAndConditionFSMState(this, _formContext);
            MyDorvoliaVerifyEmailValidationFSMState verifyEmailValidationFSMState = new MyDorvoliaVerifyEmailValidationFSMState(this, _formContext);
            MyDorvoliaLinkAccountFSMState linkAccountFSMState = new MyDorvoliaLinkAccountFSMState(this, _formContext, _playstationLinkPlatformSettings);
            MyDorvoliaLoggedInFSMState loggedInFSMState = new MyDorvoliaLoggedInFSMState(this);
            MyDorvoliaEndFSMState endFSMState = new MyDorvoliaEndFSMState(this);

            _fsm.AddState(autoLoginFSMState);
            // Only the pairs registered here may be used as transitions; for example, the email
            // state can reach existing account, date of birth, email verification and End.
            _fsm.AddTransition(autoLoginFSMState, emailFSMState);
            _fsm.AddTransition(autoLoginFSMState, endFSMState);
            
            _fsm.AddState(emailFSMState);
            _fsm.AddTransition(emailFSMState, existingAccountFSMState);
            _fsm.AddTransition(emailFSMState, newAccountDateOfBirthFSMState);
            _fsm.AddTransition(emailFSMState, verifyEmailValidationFSMState);
            _fsm.AddTransition(emailFSMState, endFSMState);
            
            _fsm.AddState(existingAccountFSMState);
            // Existing account can go back to email, over to password recovery, or forward to
            // account linking after a successful sign-in.
            _fsm.AddTransition(existingAccountFSMState, emailFSMState);
            _fsm.AddTransition(existingAccountFSMState, passwordRecoveryFSMState);
            _fsm.AddTransition(existingAccountFSMState, linkAccountFSMState);
            
            _fsm.AddState(passwordRecoveryFSMState);
            _fsm.AddTransition(passwordRecoveryFSMState, existingAccountFSMState);
            _fsm.AddTransition(passwordRecoveryFSMState, passwordRecoveryConfirmationFSMState);
            
            _fsm.AddState(passwordRecoveryConfirmationFSMState);
            _fsm.AddTransition(passwordRecoveryConfirmationFSMState, passwordRecoveryFSMState);
            _fsm.AddTransition(passwordRecoveryConfirmationFSMState, existingAccountFSMState);

            _fsm.AddState(newAccountDateOfBirthFSMState);
            // The three new-account steps each link back to the previous step and forward to the
            // next, ending at terms and conditions.
            _fsm.AddTransition(newAccountDateOfBirthFSMState, emailFSMState);
            _fsm.AddTransition(newAccountDateOfBirthFSMState, newAccountUsernameFSMState);

            _fsm.AddState(newAccountUsernameFSMState);
            _fsm.AddTransition(newAccountUsernameFSMState, newAccountDateOfBirthFSMState);
            _fsm.AddTransition(newAccountUsernameFSMState, newAccountPasswordFSMState);

            _fsm.AddState(newAccountPasswordFSMState);
            _fsm.AddTransition(newAccountPasswordFSMState, newAccountUsernameFSMState);
            _fsm.AddTransition(newAccountPasswordFSMState, termsAndConditionFSMState);

            _fsm.AddState(termsAndConditionFSMState);
            _fsm.AddTransition(termsAndConditionFSMState, newAccountPasswordFSMState);
            _fsm.AddTransition(termsAndConditionFSMState, createAccountFSMState);

            _fsm.AddState(createAccountFSMState);
            // Account creation leads forward to email verification, or back to the terms screen
            // when the creation fails.
            _fsm.AddTransition(createAccountFSMState, verifyEmailValidationFSMState);
            _fsm.AddTransition(createAccountFSMState, termsAndConditionFSMState);

            _fsm.AddState(verifyEmailValidationFSMState);
            // Email verification leads either to account linking or straight to End.
            _fsm.AddTransition(verifyEmailValidationFSMState, linkAccountFSMState);
            _fsm.AddTransition(verifyEmailValidationFSMState, endFSMState);

            _fsm.AddState(linkAccountFSMState);
            // These targets cover where linking's back action can return to, since linking
            // continues by going back to the previous state.
            _fsm.AddTransition(linkAccountFSMState, existingAccountFSMState);
            _fsm.AddTransition(linkAccountFSMState, verifyEmailValidationFSMState);
            _fsm.AddTransition(linkAccountFSMState, endFSMState);
            
            // Final states
            _fsm.AddState(loggedInFSMState);
            _fsm.AddTransition(loggedInFSMState, endFSMState);

            _fsm.AddState(endFSMState);

            // Initialize and start it to the defaultStateId (INVALID by default)
            _fsm.Initialize();
            // Every state and transition must be added before Initialize and Start.
            _fsm.Start((int)defaultStateId);
        }

        public void Dispose()
        {
            // The null-conditional calls and the reset to null let a second Dispose call pass
            // without touching the inner machine.
            _fsm?.Stop();
            _fsm?.Delete();
            _fsm = null;

            _myDorvoliaMenusContainer = null;
            _playstationLinkPlatformSettings = null;
            _formContext = null;
        }

        internal void Update(float deltaTime)
        {
            // Throws NullReferenceException after Dispose, because _fsm is then null.
            _fsm.OnUpdate(deltaTime);
        }

        internal bool TryTransitionToPreviousState()
        {
            // Captured before the transition so it becomes the new back target only once the
            // transition has succeeded.
            MyDorvoliaStates currentState = (MyDorvoliaStates)_fsm.ActiveState.StateId;

            if (!_fsm.TryTransitionToState((int)_previousState))
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to go back to {_previousState} state.");
                return false;
            }

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"Successfully go back to {_previousState} state");

            // Example: with LinkAccount active and _previousState ExistingAccount, a success
            // activates ExistingAccount and stores LinkAccount, so a second call would swap them
            // back.
            _previousState = currentState;

            return true;
        }

        internal bool TryTransitionToState(MyDorvoliaStates stateId)
        {
            MyDorvoliaStates currentState = (MyDorvoliaStates)_fsm.ActiveState.StateId;
            // The state being left becomes the target for a later TryTransitionToPreviousState.
            _previousState = currentState;

            return _fsm.TryTransitionToState((int)stateId);
        }
    }
}
