/*
 * Account flow states numbered 0 to 13 in declaration order, from Email to End. INVALID is
 * int.MinValue, so it can never collide with them.
 */
namespace Drasario.GCU3.MyDorvolia
{
    public enum MyDorvoliaStates
    {
        Email = 0,
        ExistingAccount,
        NewAccount_DateOfBirth,
        NewAccount_Username,
        NewAccount_Password,
        CreateNewAccount,
        TermsAndConditions,
        VerifyEmailValidation,
        LinkAccount,
        AutoLogin,
        PasswordRecovery,
        PasswordRecoveryConfirmation,
        LoggedIn,
        End,
        INVALID = int.MinValue
    }
}
