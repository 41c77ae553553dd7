/*
 * Builds an account-creation request from the shared form context and sends it as soon as this
 * state is entered, with no menu of its own. OnEnterState starts CreateDorvoliaUserAndContinue
 * without awaiting it. That method clears _userCreated, awaits CreateDorvoliaUser, and moves to
 * email verification only if the flag was set. CreateDorvoliaUser combines the values gathered by
 * the earlier new-account steps with the thread culture and calls the service. On failure it
 * transitions to the terms screen itself. On success it stores the returned token in both the form
 * context and the service singleton.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.GCU3.Network;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaCreateAccountFSMState : IMyDorvoliaFSMState
    {
        private MyDorvoliaFormContext _formContext;
        /// <summary>
        /// Set to true only after a successful creation has stored its token, and read once after
        /// the await to pick the next state.
        /// </summary>
        private bool _userCreated;

        public MyDorvoliaCreateAccountFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaFormContext formContext) : base(parentFsm, MyDorvoliaStates.CreateNewAccount)
        {
            _formContext = formContext;
        }

        public override void Delete()
        {
            _formContext = null;
            
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            CreateDorvoliaUserAndContinue();
        }

        /// <summary>
        /// async void: an exception thrown by CreateDorvoliaUser is not caught here.
        /// </summary>
        private async void CreateDorvoliaUserAndContinue()
        {
            // Cleared on every entry, so a success from an earlier entry cannot trigger the
            // verification transition after a later failure.
            _userCreated = false;
            await CreateDorvoliaUser();

            // Only after a successful creation; a failed creation has already transitioned to
            // TermsAndConditions.
            if (_userCreated)
                TransitionTo(MyDorvoliaStates.VerifyEmailValidation);
        }

        private async Task CreateDorvoliaUser()
        {
            DateTime dob = _formContext.DateOfBirth;
            // Country and language come from the default thread culture, or the current culture
            // when no default is set.
            CultureInfo threadCurrentCulture = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
            // country_id and language both come from this culture; for a culture named "fr-FR",
            // country_id is "FR" and language is "fr-FR".
            RegionInfo regionInfo = new RegionInfo(threadCurrentCulture.LCID);
            CreateUserRequestDTO createUserRequestDTO = new CreateUserRequestDTO()
            {
                user = new UserCreationDetailsDTO()
                {
                    email = _formContext.Email,
                    dob = string.Format("{0:0000}-{1:00}-{2:00}", dob.Year, dob.Month, dob.Day),
                    country_id = regionInfo.Name,
                    language = threadCurrentCulture.Name,
                    legals = true,
                    is_subscribed = _formContext.ReceiveNewletter,
                    source = "gcu3j",
                    username = _formContext.Username
                },

                password = _formContext.Password
            };

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(
                GetType().Name,
                $"Creating a user to MyDorvolia services :\n" +
                    $"\temail = {createUserRequestDTO.user.email}\n" +
                    $"\tdob = {createUserRequestDTO.user.dob}\n" +
                    $"\tcountry_id = {createUserRequestDTO.user.country_id}\n" +
                    $"\tlanguage = {createUserRequestDTO.user.language}\n" +
                    $"\tlegals = {createUserRequestDTO.user.legals}\n" +
                    $"\tis_subscribed = {createUserRequestDTO.user.is_subscribed}\n" +
                    $"\tsource = {createUserRequestDTO.user.source}\n" +
                    $"\tusername = {createUserRequestDTO.user.username}\n");

            // The earlier form steps must have filled Email, DateOfBirth, Username and Password
            // before this state is entered, since they are read as they stand.
            ServiceResponse<CreateUserResponseDTO, CreateUserRequest.CreateUserError> response = await DorvoliaService.Instance.CreateUser(createUserRequestDTO);

            if (!response.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"An error occurs while creating the user: {response.FunctionalErrorCode}");

                TransitionTo(MyDorvoliaStates.TermsAndConditions);

                return;
            }

            // The token is kept in the context because the link-account state passes
            // _formContext.JwtToken to LinkAccount, and it is also copied into the service
            // singleton.
            _formContext.JwtToken = response.Response.Token;
            DorvoliaService.Instance.JwtToken = _formContext.JwtToken;
            // Set last, after both token copies, so the caller only transitions once the token is
            // in place.
            _userCreated = true;

            IDrasarioLogger.Log<GCU3Tags.MyDorvolia>(GetType().Name, $"Successfully create a user to MyDorvolia services: {response.Response.data}");
        }
    }
}
