using System.Threading.Tasks;

using TMPro;
using UnityEngine;

using Drasario.Core.Localization;
using Drasario.Core.UI;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Confirmation menu asking the players to create their MyDorvolia account as
    /// they already use their <see cref="Drasario.Core.Platform">local platform</see>
    /// credentials to login the game they play (e.g. Steam)
    /// </summary>
    public sealed class MyDorvoliaLinkAccountMenu : IMyDorvoliaMenu<MyDorvoliaLinkAccountMenuContext>
    {
        /// <summary>
        /// Always resolves to the Steam name, whichever of the platform names below is set, so the
        /// other three fields are never read here.
        /// </summary>
        private string PlateformString => _plateformSteam.Text;
        
        /// <summary>
        /// Error message displayed on this menu
        /// </summary>
        /// <remarks>
        /// The message can contains a specified pattern that will be replaced
        /// by the player's <see cref="Drasario.Core.Platform">local platform</see>
        /// name
        /// </remarks>
        [SerializeField] private TextMeshProUGUI _errorMessage = default;

        /// <summary>
        /// Pattern in the <see cref="_errorMessage"/> that will be replaced
        /// by the player's <see cref="Drasario.Core.Platform">local platform</see>
        /// name
        /// </summary>
        [SerializeField] private string _plateformNameReplacedString = default;
        
        /// <summary>
        /// Name of the player's
        /// <see cref="Drasario.Core.Platform.Steam">local platform</see>
        /// </summary>
        [SerializeField] private LocalizedString _plateformSteam = default;
        /// <summary>
        /// Name of the player's
        /// <see cref="Drasario.Core.Platform.EpicGames">local platform</see>
        /// </summary>
        [SerializeField] private LocalizedString _plateformEpicGames = default;
        /// <summary>
        /// Name of the player's
        /// <see cref="Drasario.Core.Platform.Xbox">local platform</see>
        /// </summary>
        [SerializeField] private LocalizedString _plateformXbox = default;
        /// <summary>
        /// Name of the player's
        /// <see cref="Drasario.Core.Platform.PlayStation5">local platform</see>
        /// </summary>
        [SerializeField] private LocalizedString _plateformPS5 = default;
        
        /// <inheritdoc cref="MyDorvoliaMenu.Show"/>
        public override void Show()
        {
            // The base class shows the menu first, then the placeholder is replaced in the text
            // the label holds at that moment.
            base.Show();
            
            string messageToDisplay = _errorMessage.text;
            // The replaced text is written back to the label, so on a later Show the pattern is
            // already gone and nothing more changes. An empty pattern makes Replace throw.
            messageToDisplay = messageToDisplay.Replace(_plateformNameReplacedString, PlateformString);
            _errorMessage.text = messageToDisplay;
        }

        /// <inheritdoc cref="IMyDorvoliaMenu.TryContinue"/>
        protected override Task<bool> TryContinue() => Task.FromResult(true);
    }    
}
