#if UNITY_EDITOR
using Drasario.CoreUI.InspectorAttributes;
using Drasario.Core;
using Drasario.GCU3.Localization;
#endif
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using Drasario.CoreUI.Inputs;
using Utils = UnityEngine.InputSystem.Utilities;
using Drasario.Common;

namespace Drasario.GCU3.Input
{
    public class GCU3VirtualMouseInput : MonoBehaviour, IDeletable
    {
        public enum CursorPositionMode
        {
            SoftwareCursor,
            HardwareCursorIfAvailable
        }

        [Header("Canvas")]
        [SerializeField] RectTransform _canvasRectTransform;
        [SerializeField] Canvas _canvas;

        [Header("Motion")]
        [Tooltip("Speed in pixels per second with which to move the cursor. Scaled by the input from 'Stick Action'.")]
        [SerializeField] float _cursorSpeed = 400;

        [Tooltip("Scale factor to apply to 'Scroll Wheel Action' when setting the mouse 'scrollWheel' control.")]
        [SerializeField] float _scrollSpeed = 45;

        [Header("Cursor")]
        [Tooltip("Whether the component should set the cursor position of the hardware mouse cursor, if one is available. If so, the software cursor pointed (to by 'Cursor Graphic') will be hidden.")]
        [SerializeField] CursorPositionMode _cursorMode;

        [Tooltip("The graphic that represents the software cursor. This is hidden if a hardware cursor (see 'Cursor Mode') is used.")]
        [SerializeField] Graphic _cursorGraphic;

        [Tooltip("The transform for the software cursor. Will only be set if a software cursor is used (see 'Cursor Mode'). Moving the cursor updates the anchored position of the transform.")]
        [SerializeField] RectTransform _cursorTransform;


        Mouse _virtualMouse;
        Mouse _systemMouse;
        public Mouse VirtualMouseDevice => _virtualMouse;

        public void Delete()
        {
            if ((_virtualMouse != null) && (_virtualMouse.added))
            {
                InputSystem.RemoveDevice(_virtualMouse);
            }

            if (_systemMouse != null)
            {
                // Restore the mouse we disabled.
                InputSystem.EnableDevice(_systemMouse);
                _systemMouse = null;
            }
        }

        public void Initialize()
        {
            gameObject.SetActive(true);
            if (_cursorMode == CursorPositionMode.HardwareCursorIfAvailable)
            {
                TryEnableHardwareCursor();
            }

            if (_virtualMouse == null)
            {
                _virtualMouse = (Mouse)InputSystem.AddDevice("VirtualMouse");
            }
            else if (!_virtualMouse.added)
            {
                InputSystem.AddDevice(_virtualMouse);
            }

            if (_cursorTransform != null)
            {
                var position = _cursorTransform.anchoredPosition;
                InputState.Change(_virtualMouse.position, position);
                _systemMouse?.WarpCursorPosition(position);
            }
        }

        void TryEnableHardwareCursor()
        {
            var devices = InputSystem.devices;
            for (var i = 0; i < devices.Count; ++i)
            {
                var device = devices[i];
                if (!device.native)
                {
                    continue;
                }

                if (device is Mouse mouse)
                {
                    _systemMouse = mouse;
                    break;
                }
            }

            if (_systemMouse == null)
            {
                if (_cursorGraphic != null)
                {
                    _cursorGraphic.enabled = true;
                }
                return;
            }

            InputSystem.DisableDevice(_systemMouse, keepSendingEvents: false);
            if (_virtualMouse != null)
            {
                _systemMouse.WarpCursorPosition(_virtualMouse.position.value);
            }

            if (_cursorGraphic != null)
            {
                _cursorGraphic.enabled = false;
            }
        }

        public void UpdateData(MouseInputData virtualMouseInputData)
        {
            if (_virtualMouse == null)
            {
                return;
            }

            if (!virtualMouseInputData.IsUsingMouse)
            {
                if (gameObject.activeSelf)
                {
                    gameObject.SetActive(false);
                }
                return;
            }

            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // Update software cursor graphic.
            _cursorGraphic.enabled = !virtualMouseInputData.HideMouse;

            // Re-disable OS cursor if needed.
            if (!virtualMouseInputData.HideMouse)
            {
                Cursor.visible = false;
            }

            if (virtualMouseInputData.MousePosition != _virtualMouse.position.value)
            {
                var currentPosition = _virtualMouse.position.value;
                var delta = virtualMouseInputData.MousePosition - currentPosition;
                var clampedPosition = virtualMouseInputData.MousePosition;
                if (_canvas != null)
                {
                    var pixelRect = _canvas.pixelRect;
                    clampedPosition.x = Mathf.Clamp(clampedPosition.x, pixelRect.xMin, pixelRect.xMax);
                    clampedPosition.y = Mathf.Clamp(clampedPosition.y, pixelRect.yMin, pixelRect.yMax);
                }

                InputState.Change(_virtualMouse.position, clampedPosition);
                InputState.Change(_virtualMouse.delta, delta);

                if (_cursorTransform != null)
                {
                    if (_cursorMode == CursorPositionMode.SoftwareCursor ||
                        _cursorMode == CursorPositionMode.HardwareCursorIfAvailable && _systemMouse == null)
                    {
                        _cursorTransform.anchoredPosition = ClampToCanvas(clampedPosition);
                    }
                }
                _systemMouse?.WarpCursorPosition(clampedPosition);
            }
            var scrollDelta = virtualMouseInputData.ScrollDelta * _scrollSpeed;
            InputState.Change(_virtualMouse.scroll, scrollDelta);

            var mouseState = new MouseState();
            _virtualMouse.CopyState(ref mouseState);
            mouseState = mouseState.WithButton(MouseButton.Left, virtualMouseInputData.LeftButtonDown);
            InputState.Change(_virtualMouse, mouseState);
        }

        private Vector2 ClampToCanvas(Vector2 position)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRectTransform, position,
                _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera,
                out var anchoredPosition);

            return anchoredPosition;
        }
    }
}
