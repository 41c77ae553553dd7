/*
 * Shows or hides its GameObject as the main input device comes and goes. The base class calls
 * OnFirstDeviceAttached when a main device appears, or at initialization if one already exists,
 * and calls OnLastDeviceDetached when the main device becomes null.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// 依輸入裝置連接狀態改變 GameObject Active
    /// 主裝置無輸入裝置時，設為 StateWhenHasDevice 的相反狀態
    /// 主裝置有輸入裝置時，設為 StateWhenHasDevice
    /// 例如：切換鍵盤輸入圖示
    /// </summary>
    public class ActiveInactiveDeviceConnectionHandler : DeviceConnectionHandler
    {
        //=====================================
        // Fields
        //=====================================

        [SerializeField, HideInInspector]
        private bool _stateWhenHasDevice;


        //=====================================
        // Public Methods
        //=====================================

        public bool StateWhenHasDevice { get => _stateWhenHasDevice; set => _stateWhenHasDevice = value; }


        //=====================================
        // Private/Protected Methods
        //=====================================

        protected override void OnFirstDeviceAttached()
        {
            gameObject.SetActive(_stateWhenHasDevice);
        }

        protected override void OnLastDeviceDetached()
        {
            // Deactivating does not unsubscribe, because the event is removed only in OnDestroy,
            // so a later attach can still reactivate the object.
            gameObject.SetActive(!_stateWhenHasDevice);
        }
    }
}
