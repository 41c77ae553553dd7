/*
 * Tries to log the player in to the MyDorvolia account service silently, using a Steam auth
 * ticket, and then moves the machine on. It goes to End on success or when the save says the
 * MyDorvolia window was already shown. Otherwise, and on any exception, it goes to Email. The link
 * platform built during login is kept in a field so OnExitState can dispose it, and a successful
 * login stores the returned token on the shared DorvoliaService.
 */
namespace Drasario.GCU3.MyDorvolia
{
    using System.Threading.Tasks;
    using Drasario.Common;
    using Network;
    using Save;

    internal sealed class MyDorvoliaAutoLoginFSMState : IMyDorvoliaFSMState
    {
        PlaystationLinkPlatformSettings _playstationLinkPlatformSettings;
        ILinkPlatform _linkPlatform;

        public MyDorvoliaAutoLoginFSMState(MyDorvoliaFiniteStateMachine parentFsm, PlaystationLinkPlatformSettings playstationLinkPlatformSettings) : base(parentFsm, MyDorvoliaStates.AutoLogin)
        {
            _playstationLinkPlatformSettings = playstationLinkPlatformSettings;
        }

        /// <summary>
        /// Because this is async void, the machine does not wait for it, and the transition happens
        /// once the login task finishes. The try/catch keeps an exception from escaping the void
        /// method and sends the flow to Email instead.
        /// </summary>
        public override async void OnEnterState()
        {
            base.OnEnterState();

            try
            {
                bool isAutoLoginSucceeded = await TryAutoLogin();
                // Example: the login fails but the window was already displayed, so
                // ShouldDisplayMyDorvoliaFlow is false and the state still goes to End instead of
                // asking for an email.
                if (isAutoLoginSucceeded || !ShouldDisplayMyDorvoliaFlow())
                {
                    TransitionTo(MyDorvoliaStates.End);
                }
                else
                {
                    TransitionTo(MyDorvoliaStates.Email);
                }
            }
            catch (System.Exception exception)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"An exception occured during auto login, falling back to the email flow:\n{exception}");
                TransitionTo(MyDorvoliaStates.Email);
            }
        }

        public override void OnExitState()
        {
            _linkPlatform?.Dispose();
            _linkPlatform = null;

            base.OnExitState();
        }

        async Task<bool> TryAutoLogin()
        {
            return await TryLoginFromPlatform();
        }

        /// <summary>
        /// Returns false instead of throwing when building the request fails, when the request is
        /// null, or when the service reports failure. Only the InGameLogin call itself can still
        /// throw up to OnEnterState.
        /// </summary>
        async Task<bool> TryLoginFromPlatform()
        {
            ILoginRequest platformRequestDTO = null;
            try
            {
                platformRequestDTO = await GetPlatformRequestDTO();
            }
            catch (System.Exception exception)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"An exception have been catched while trying to create the {nameof(ILoginRequest)}:\n{exception}");
                return false;
            }

            if (platformRequestDTO == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to create the {nameof(ILoginRequest)}, it is null.");
                return false;
            }

            ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginRequest.InGameLoginError> inGameResponse
                = await TrueSingleton<DorvoliaService>.Instance.InGameLogin(platformRequestDTO);

            if (!inGameResponse.IsSuccess)
            {
                // The four listed codes are logged at normal level and any other code as an error.
                // Both paths return false.
                switch (inGameResponse.FunctionalErrorCode)
                {
                    case InGameLoginRequest.InGameLoginError.UNAUTHORIZED:
                    case InGameLoginRequest.InGameLoginError.INVALID_TICKET:
                    case InGameLoginRequest.InGameLoginError.UNASSOCIATED:
                    case InGameLoginRequest.InGameLoginError.UNEXPECTED_ERROR:
                        IDrasarioLogger.Log<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to login to MyDorvolia from platform ({inGameResponse.FunctionalErrorCode})");
                        return false;
                    default:
                        IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to login to MyDorvolia from platform: {inGameResponse.FunctionalErrorCode}");
                        return false;
                }
            }

            IDrasarioLogger.Log<GCU3Tags.MyDorvolia>(GetType().Name, $"Successfully login to MyDorvolia from platform");
            // The token is kept on the DorvoliaService singleton, not in this state.
            TrueSingleton<DorvoliaService>.Instance.JwtToken = inGameResponse.Response.data;
            return true;
        }

        async Task<ILoginRequest> GetPlatformRequestDTO()
        {
            _linkPlatform = new SteamLinkPlatform();

            return await _linkPlatform.GetLinkingRequestDTO();
        }

        bool ShouldDisplayMyDorvoliaFlow()
        {
            MyDorvoliaSaveModule myDorvoliaSaveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<MyDorvoliaSaveModule>();
            // True until the save module records that the MyDorvolia window has been displayed.
            return !myDorvoliaSaveModule.HasDisplayedMyDorvoliaWindow();
        }
    }
}
