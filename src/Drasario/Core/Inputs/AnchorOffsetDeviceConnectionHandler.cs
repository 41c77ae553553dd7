/*
 * Moves its RectTransform by AnchorOffset while a main input device is present, and moves it back
 * once none remains.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// 依輸入裝置切換改變 RectTransform.anchoredPosition
    /// 解決切換輸入提示出現時，文字重疊的問題
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class AnchorOffsetDeviceConnectionHandler : DeviceConnectionHandler
    {
        //=====================================
        // Fields
        //=====================================

        [SerializeField, HideInInspector]
        private Vector2 _anchorOffset = Vector2.zero;


        //=====================================
        // Public/Protected Methods
        //=====================================

        public Vector2 AnchorOffset { get => _anchorOffset; set => _anchorOffset = value; }

        protected override void OnFirstDeviceAttached()
        {
            // Adding rather than assigning keeps the layout position: with an offset of (0, 20), y
            // goes from 10 to 30 here and back to 10 on detach, provided AnchorOffset is unchanged
            // in between.
            GetComponent<RectTransform>().anchoredPosition += _anchorOffset;  
        }

        protected override void OnLastDeviceDetached()
        {
            GetComponent<RectTransform>().anchoredPosition -= _anchorOffset;
        }
    }
}
