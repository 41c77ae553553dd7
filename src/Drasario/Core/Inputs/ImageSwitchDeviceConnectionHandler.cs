/*
 * Puts a sprite on a Button's Image based on whether the input manager has a main device and
 * whether that device is an Apple TV remote, and sets the button's disabled sprite to match. The
 * base DeviceConnectionHandler drives the three overrides when the first device attaches, the last
 * detaches or the active device changes, and each of them recomputes both sprites through
 * UpdateSprite.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// A button sprite depending on the device used
    /// </summary>
    [RequireComponent(typeof(Image))]
    [RequireComponent(typeof(Button))]
    [UseLegacyInspector]
    public class ImageSwitchDeviceConnectionHandler : DeviceConnectionHandler
    {
        /// <summary>
        /// Every state has a normal and a disabled sprite. They are hidden from the default
        /// inspector and set either in serialized data or through the public properties.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Sprite _noDeviceSprite;
        [SerializeField]
        [HideInInspector]
        private Sprite _noDeviceDisableSprite;
        [SerializeField]
        [HideInInspector]
        private Sprite _withDeviceSprite;
        [SerializeField]
        [HideInInspector]
        private Sprite _withDeviceDisableSprite;
        [SerializeField]
        [HideInInspector]
        private Sprite _withRemoteDeviceSprite;
        [SerializeField]
        [HideInInspector]
        private Sprite _withRemoteDeviceDisableSprite;

        public Sprite NoDeviceSprite { get => _noDeviceSprite; set => _noDeviceSprite = value; }
        public Sprite NoDeviceDisableSprite { get => _noDeviceDisableSprite; set => _noDeviceDisableSprite = value; }
        public Sprite WithDeviceSprite { get => _withDeviceSprite; set => _withDeviceSprite = value; }
        public Sprite WithDeviceDisableSprite { get => _withDeviceDisableSprite; set => _withDeviceDisableSprite = value; }
        public Sprite WithRemoteDeviceSprite { get => _withRemoteDeviceSprite; set => _withRemoteDeviceSprite = value; }
        public Sprite WithRemoteDeviceDisableSprite { get => _withRemoteDeviceDisableSprite; set => _withRemoteDeviceDisableSprite = value; }

        protected override void OnFirstDeviceAttached() => UpdateSprite();
        protected override void OnLastDeviceDetached() => UpdateSprite();
        protected override void OnActiveDeviceChanged(UnityEngine.InputSystem.InputDevice oldDevice, UnityEngine.InputSystem.InputDevice newDevice) => UpdateSprite();

        private void UpdateSprite()
        {
            // Starts from the no-device pair, so the choice depends only on the current main
            // device and not on what was shown before.
            Sprite sprite = _noDeviceSprite;
            Sprite disableSprite = _noDeviceDisableSprite;

            if (IInputManager.Instance.HasMainDevice)
            {
                if (!InputSystemCustomUIInputModule.IsDeviceAnAppleTVRemote(IInputManager.Instance.MainDevice))
                {
                    sprite = _withDeviceSprite;
                    disableSprite = _withDeviceDisableSprite;
                }
                else
                {
                    sprite = _withRemoteDeviceSprite;
                    disableSprite = _withRemoteDeviceDisableSprite;
                }
            }

            // A null sprite for the chosen state leaves the Image's current sprite in place
            // instead of blanking it.
            if (sprite != null)
            {
                Image uiImage = GetComponent<Image>();
                if (uiImage != null)
                {
                    uiImage.sprite = sprite;
                }
            }

            if (disableSprite != null)
            {
                // The new SpriteState sets only disabledSprite, so any highlighted, pressed or
                // selected sprites already on the button become null.
                var newState = new SpriteState()
                {
                    disabledSprite = disableSprite
                };

                Button uiButton = GetComponent<Button>();
                if (uiButton != null)
                {
                    uiButton.spriteState = newState;
                }
            }
        }

        /// <summary>
        /// Releases the sprite references when the component is destroyed.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _noDeviceSprite = null;
            _noDeviceDisableSprite = null;
            _withDeviceSprite = null;
            _withDeviceDisableSprite = null;
            _withRemoteDeviceSprite = null;
            _withRemoteDeviceDisableSprite = null;
        }
    }
}
