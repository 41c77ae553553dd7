/*
 * Links the signed-in MyDorvolia account to a platform account using the JWT in the form context.
 * Entering the state hides the menu and awaits the linking. The menu appears only as an error
 * screen: when no platform request is produced, when the service rejects the link, or when an
 * exception escapes. The first two cases also clear the token in both the context and the service.
 * Success logs, requests the save module and ends the flow. The platform helper is created during
 * the request and disposed on exit. Continuing from the error screen returns to the state the
 * parent machine recorded as previous.
 */
using System;
using Drasario.Common;
using Drasario.GCU3.Network;
using Drasario.GCU3.Save;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaLinkAccountFSMState : IMyDorvoliaMenuFSMState<MyDorvoliaLinkAccountMenu>
    {
        private MyDorvoliaFormContext _formContext;
        private PlaystationLinkPlatformSettings _playstationLinkPlatformSettings;
        private ILinkPlatform _linkPlatform;

        public MyDorvoliaLinkAccountFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext, PlaystationLinkPlatformSettings playstationLinkPlatformSettings) 
            : base(parentFsm, MyDorvoliaStates.LinkAccount, MyDorvoliaStates.INVALID)
        {
            _formContext = formContext;
            _playstationLinkPlatformSettings = playstationLinkPlatformSettings;
        }
        
        /// <summary>
        /// async void override, so the try/catch below is the only place an exception from the
        /// linking can be handled.
        /// </summary>
        public override async void OnEnterState()
        {
            base.OnEnterState();

            // Hidden first so nothing is shown while the request is running.
            AssociatedMenu.Hide();

            try
            {
                await LinkAccountToPlatform();
            }
            catch (Exception exception)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"An exception occured while linking the account:\n{exception}");

                ShowErrorMenu();
            }
        }

        public override void OnExitState()
        {
            // The null-conditional covers an exit before GetPlatformRequestDTO created the helper,
            // or a second exit after it was already cleared.
            _linkPlatform?.Dispose();
            _linkPlatform = null;
            
            base.OnExitState();
        }

        protected override void OnContinueRequested()
        {
            // Goes back to the state recorded as previous, for example ExistingAccount or
            // VerifyEmailValidation.
            ParentFsm.TryTransitionToPreviousState();
        }
        
        private async Task LinkAccountToPlatform()
        {
            ILoginRequest request = await GetPlatformRequestDTO();

            if (request == null)
            {
                ShowErrorMenu();
                // Clearing both copies means a later attempt has to obtain a new token by signing
                // in or creating the account again.
                _formContext.JwtToken = string.Empty;
                DorvoliaService.Instance.JwtToken = string.Empty;
                return;
            }

            ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingRequest.AccountLinkingError> response = await DorvoliaService.Instance.LinkAccount(_formContext.JwtToken, request);
                
            if (!response.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to link MyDorvolia account: {response.FunctionalErrorCode}");
                ShowErrorMenu();
                _formContext.JwtToken = string.Empty;
                DorvoliaService.Instance.JwtToken = string.Empty;
                return;
            }

            IDrasarioLogger.Log<GCU3Tags.MyDorvolia>(GetType().Name, $"Successfully link MyDorvolia account");

            GCU3SaveStrategy.Instance.GetModule<MyDorvoliaSaveModule>();

            TransitionTo(MyDorvoliaStates.End);
        }

        private async Task<ILoginRequest> GetPlatformRequestDTO()
        {
            // A new helper replaces the field on each call and is disposed in OnExitState.
            _linkPlatform = new SteamLinkPlatform();
            return await _linkPlatform.GetLinkingRequestDTO();
        }

        private void ShowErrorMenu()
        {
            AssociatedMenu.Show();
        }
    }
}
