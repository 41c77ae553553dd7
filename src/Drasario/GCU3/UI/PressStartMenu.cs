/*
 * Full-screen "press start" menu that can show a reminder with the connected account's username
 * and hides itself when its start button is pressed.
 */
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.GCU3.MyDorvolia;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public sealed class PressStartMenu : IContextualizedMenu<PressStartMenuContext>, IFullScreenMenu, IMyDorvoliaConnectedReminderMenu
    {
        [SerializeField] private GameObject _myDorvoliaReminder;
        [SerializeField] private TextMeshProUGUI _myDorvoliaReminderUsernameText;
        /// <summary>
        /// Turns the reminder object on and writes the username into it; DisableMyDorvoliaReminder
        /// turns it off again.
        /// </summary>
        public void SetMyDorvoliaReminder(string username)
        {
            _myDorvoliaReminder.SetActive(true);

            _myDorvoliaReminderUsernameText.text = username;
        }
        public void DisableMyDorvoliaReminder()
        {
            _myDorvoliaReminder.SetActive(false);
        }
        /// <summary>
        /// [Preserve] keeps this handler from being removed by managed code stripping; hiding goes
        /// through the IMenu interface.
        /// </summary>
        [Preserve]
        public void OnButtonStartPressed()
        {
            ((IMenu)this).Hide();
        }
    }
}
