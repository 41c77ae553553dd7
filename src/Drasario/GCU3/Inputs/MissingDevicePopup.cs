/*
 * Popup shown while a player's input device is missing. It shows the DeviceAttributionUIHandler
 * before running the base popup flow and hides it again on close or cancel. The resume button
 * accepts the popup. Its owner menu context is the owner of the latest context in
 * MenuContextManager, or the base choice when there is none.
 */
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI.Popup;
using Drasario.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;

namespace Drasario.GCU3.Inputs
{
    using Drasario.GCU3.UI;

    public sealed class MissingDevicePopup : ContextualizedPopup<MissingDevicePopupContext>
    {
        [SerializeField] private DeviceAttributionUIHandler _handler;
        

        public override async Task<PopupResult> Show(CancellationToken cancellationToken)
        {
            // The handler is shown before awaiting base.Show, so the attribution UI is visible for
            // the popup's whole lifetime.
            _handler.Show();
            
            return await base.Show(cancellationToken);
        }

        public override void OnClose()
        {
            _handler.Hide();
            base.OnClose();
        }

        public override void OnCancel()
        {
            _handler.Hide();
            base.OnCancel();
        }

        public void OnResumeClicked()
        {
            OnAccept();
        }

        public void Cancel()
        {
            
        }

        protected override MenuContext GetOwnerContext()
        {
            var result = BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.GetLastContext();

            return result != null ? result.OwnerContext : base.GetOwnerContext();
        }
    }
}
