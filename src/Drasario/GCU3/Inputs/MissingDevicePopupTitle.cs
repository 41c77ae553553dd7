/*
 * Switches the missing-device popup header between a plain title, when every player has a device,
 * and a platform-specific connect-device prompt otherwise. After RefreshTitle exactly one of the
 * two objects is active.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Drasario.Common;

namespace Drasario.GCU3.Inputs
{
    using Drasario.GCU3.UI;

    [UseVisualElements]
    public sealed class MissingDevicePopupTitle : UIBehaviour
    {
        [SerializeField] private TextMeshProUGUI _titleTmp = null;
        [SerializeField] private PlatformedLocalizedTextMeshPro _platformedConnectDeviceText = null;

        public void RefreshTitle(bool allPlayerHaveDevice, bool areDeviceAvailable)
        {
            if (allPlayerHaveDevice)
            {
                _titleTmp.gameObject.SetActive(true);
                _platformedConnectDeviceText.gameObject.SetActive(false);
            }
            else
            {
                _titleTmp.gameObject.SetActive(false);
                _platformedConnectDeviceText.gameObject.SetActive(true);
            }
        }
    }
}
