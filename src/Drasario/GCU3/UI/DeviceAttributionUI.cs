/*
 * Drives one player's slot on the device attribution screen. It labels the slot with a one-based
 * player number and forwards the current input style to every conditional sprite in its list. It
 * also keeps that style so CurrentInputStyle can report it.
 */
using System.Collections.Generic;
using Drasario.Core.Inputs;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class DeviceAttributionUI : MonoBehaviour
    {
        [SerializeField] private int _playerId = 0;
        public int PlayerId => _playerId;
        
        [SerializeField] 
        private TextMeshProUGUI _playerText;

        [SerializeField]
        private List<ConditionalInputSprite> _inputSpriteConditionalActivatorList = new List<ConditionalInputSprite>();
        
        [SerializeField] 
        private InputStyle _currentInputStyle = InputStyle.Unknown;
        public InputStyle CurrentInputStyle => _currentInputStyle;
        
        public void Start()
        {
            // _playerId is zero-based, so id 0 shows "P1" and id 1 shows "P2".
            _playerText.text = $"P{_playerId + 1}";
        }

        public void ShowDevice(InputStyle inputStyle)
        {
            _currentInputStyle = inputStyle;
            foreach (var inputSprite in _inputSpriteConditionalActivatorList)
            {
                // Every entry receives the same style, so all sprites in the list are updated
                // together.
                inputSprite.Activate(inputStyle);
            }
        }
        
        public void HideDevice()
        {
            // Has the same effect as ShowDevice(InputStyle.Unknown): the stored style and every
            // sprite are set to Unknown.
            _currentInputStyle = InputStyle.Unknown;
            foreach (var inputSprite in _inputSpriteConditionalActivatorList)
            {
                inputSprite.Activate(InputStyle.Unknown);
            }
        }
    }
}
