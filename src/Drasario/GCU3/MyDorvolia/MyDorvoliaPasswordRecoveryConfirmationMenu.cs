using System.Threading.Tasks;
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Menu to confirm to the user that an email for password recovery
    /// has been sent to them.
    /// </summary>
    public sealed class MyDorvoliaPasswordRecoveryConfirmationMenu : IMyDorvoliaMenu<MyDorvoliaPasswordRecoveryConfirmationMenuContext>
    {
        [SerializeField] private LocalizedTextMeshPro _confirmationText = default;
        [SerializeField, Tooltip("The part of the string to replace with the appropriate email.")] private string _emailReplacementString = default;

        /// <summary>
        /// Sets the email that was sent to user for password recovery, to show them in the menu.
        /// </summary>
        /// <param name="email">The email the password recovery was sent to.</param>
        internal void SetEmail(string email)
        {
            // Called before the menu is shown, so the email appears in the confirmation text.
            _confirmationText.AddReplacementString(_emailReplacementString, email);
        }

        /// <inheritdoc cref="IMyDorvoliaMenu.TryContinue"/>
        protected override Task<bool> TryContinue()
        {
            return Task.FromResult(true);
        }
    }
}
