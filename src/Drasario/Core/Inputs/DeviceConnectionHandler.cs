using Drasario.Common;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// DeviceConnection 變化處理
    /// </summary>
    public class DeviceConnectionHandler : MonoBehaviour
    {
        //=====================================
        // Unity Life Cycle Methods
        //=====================================

        private void Awake()
        {
            // 檢查 IInputManager 是否可用
            // 若無，則等待回傳後初始化
            if (BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.Instance != null)
            {
                // The manager already exists, so subscribe now and skip waiting for the load
                // event.
                Initialize();
                return;
            }
            
            // No manager yet; subscribe for its load and initialize then, unsubscribing after the
            // first call.
            IGenericManager<IInputManager>.ManagerLoaded += OnInputManagerAvailable;
        }

        /// <summary>
        /// Removes the device event and any ManagerLoaded subscription still pending at destroy.
        /// </summary>
        private void OnDestroy()
        {
            // 把註冊的事件取消
            IGenericManager<IInputManager>.ManagerLoaded -= OnInputManagerAvailable;
            if (BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.HasInstance)
            {
                // HasInstance is checked so that teardown order, with the manager destroyed first,
                // does not hit a missing instance.
                BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.Instance.MainDeviceChangedEvent -= _OnActiveDeviceChanged;
            }
        }

        /// <summary>
        /// 主要裝置變更時
        /// 當 oldDevice 為 null 時，代表剛連接輸入裝置
        /// 當 newDevice 為 null 時，代表該裝置無可用輸入裝置
        /// </summary>
        /// <param name="oldDevice"></param>
        /// <param name="newDevice"></param>
        private void _OnActiveDeviceChanged(InputDevice oldDevice, InputDevice newDevice)
        {
            // 剛連接裝置
            if (oldDevice == null && newDevice != null)
            {
                // Only the null to non-null change counts as attach; switching between two real
                // devices fires neither hook.
                OnFirstDeviceAttached();
            }
            // 無可用輸入裝置
            else if (oldDevice != null && newDevice == null)
            {
                OnLastDeviceDetached();
            }

            // Runs on every change, after the attach or detach hook.
            OnActiveDeviceChanged(oldDevice, newDevice);
        }

        private void OnInputManagerAvailable(IInputManager manager)
        {
            // 取消註冊
            IGenericManager<IInputManager>.ManagerLoaded -= OnInputManagerAvailable;

            Initialize();
        }

        private void Initialize()
        {
            // 註冊主要裝置變更時回傳事件

            BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.Instance.MainDeviceChangedEvent += _OnActiveDeviceChanged;

            // 若已有可用裝置，主動觸發
            if (BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.Instance.HasMainDevice)
            {
                // A device present before subscribing raised no event, so attach is raised here
                // once; detach has no matching call, so the first event after this is expected to
                // be a removal or a switch.
                OnFirstDeviceAttached();
            }
        }


        //=====================================
        // Protected Methods
        //=====================================

        /// <summary>
        /// 第一個可用輸入裝置被連接時
        /// </summary>
        protected virtual void OnFirstDeviceAttached()
        {
        }

        /// <summary>
        /// 最後一個可用輸入裝置被移除時
        /// </summary>
        protected virtual void OnLastDeviceDetached()
        {
        }

        /// <summary>
        /// 主要裝置變化時
        /// </summary>
        /// <param name="oldDevice"></param>
        /// <param name="newDevice"></param>
        protected virtual void OnActiveDeviceChanged(InputDevice oldDevice, InputDevice newDevice)
        {
        }
    }
}
