/*
 * Asks for the player's email and sends them to sign-in, email verification or new-account
 * creation depending on what the service reports for that address. Entering the state activates
 * the menus container, shows the menu and subscribes the skip handler. Exiting unsubscribes and
 * hides the menu again. On continue, availability is checked first. A taken address triggers a
 * second request asking whether the account is confirmed: confirmed accounts go to
 * ExistingAccount, unconfirmed ones to VerifyEmailValidation. A free address starts the
 * date-of-birth step. Both request helpers overwrite _hasNetworkError, and OnContinueRequested
 * reads it right after each await, so it always reflects the most recent request.
 */
using System;
using Drasario.Common;
using Drasario.GCU3.Network;
using Drasario.GCU3.Save;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaEmailFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaEmailMenu>
    {
        private MyDorvoliaFormContext _formContext;
        /// <summary>
        /// Last request's network status, shared by both helpers; it is only meaningful immediately
        /// after the helper that set it.
        /// </summary>
        private bool _hasNetworkError;
        
        public MyDorvoliaEmailFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) : base(parentFsm, MyDorvoliaStates.Email, MyDorvoliaStates.INVALID)
        {
            _formContext = formContext;
        }

        public override void Delete()
        {
            _formContext = null;

            // Removing a handler that is not subscribed is a no-op for C# events, so this is
            // harmless when OnExitState already removed it.
            if (AssociatedMenu != null)
            {
                AssociatedMenu.SkipRequest -= OnSkipRequested;
            }
            
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            ParentFsm.MyDorvoliaMenusContainer.gameObject.SetActive(true);
            ShowEmailMenu();
        }

        public override void OnExitState()
        {
            HideEmailMenu();
            
            base.OnExitState();
        }

        private void ShowEmailMenu()
        {
            AssociatedMenu.Show();
            // Subscribed on each show and removed on each hide, so one enter/exit pair adds and
            // removes exactly one handler.
            AssociatedMenu.SkipRequest += OnSkipRequested;
        }

        private void HideEmailMenu()
        {
            AssociatedMenu.SkipRequest -= OnSkipRequested;
            AssociatedMenu.Hide();
        }

        private async Task<bool> IsEmailAvailable(string email)
        {
            ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailRequest.AvailableMailError> response = await DorvoliaService.Instance.IsEmailAvailable(email);

            _hasNetworkError = response.IsNetworkError;
            
            if (!response.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to request the email availability. {response.FunctionalErrorCode}");

                // Any failed request yields false, which the caller reads as "taken". The caller
                // catches network failures through _hasNetworkError, but a functional error still
                // leads on to the verification check.
                return false;
            }
            
            bool isAvailable = response.Response.data;
            
            return isAvailable;
        }

        private async Task<bool> IsAccountVerified(string email)
        {
            var response = await DorvoliaService.Instance.IsAccountConfirmed(email);

            _hasNetworkError = response.IsNetworkError;
            
            if (!response.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to verify if the account has been verified: {response.FunctionalErrorCode}");
                
                return false;
            }

            bool isVerified = response.Response.data;
            
            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"Successfully verify if the account with email \"{email}\" has been verified: {isVerified}");
            
            return isVerified;
        }

        private void OnSkipRequested()
        {
            TransitionTo(MyDorvoliaStates.End);
        }

        protected override async void OnContinueRequested()
        {
            bool emailIsAvailable = await IsEmailAvailable(AssociatedMenu.Email);
            // Stored whatever the outcome, so every following state (existing account,
            // verification, creation) reads the address that was just checked.
            _formContext.Email = AssociatedMenu.Email;

            if (_hasNetworkError)
            {
                AssociatedMenu.NotifyNetworkError();
                
                return;
            }

            // Example: the service answers false for an existing address, so this branch asks
            // whether that account is confirmed before choosing ExistingAccount or
            // VerifyEmailValidation.
            bool emailIsAlreadyTaken = !emailIsAvailable;
            if (emailIsAlreadyTaken)
            {
                bool isAccountVerified = await IsAccountVerified(_formContext.Email);
                if (_hasNetworkError)
                {
                    AssociatedMenu.NotifyNetworkError();
                    
                    return;
                }
                
                if (isAccountVerified)
                {
                    TransitionTo(MyDorvoliaStates.ExistingAccount);
                }
                else
                {
                    TransitionTo(MyDorvoliaStates.VerifyEmailValidation);
                }
            }
            else
            {
                TransitionTo(MyDorvoliaStates.NewAccount_DateOfBirth);
            }
        }
    }
}
