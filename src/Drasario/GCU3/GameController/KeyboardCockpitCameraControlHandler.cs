/*
 * Reads cockpit camera look input for the keyboard vehicle controller module as a Vector2. The
 * constructor resolves, in the player's action asset, the actions referenced by the module's
 * CockpitCamera settings. TryUpdate, when enabled, merges their values through
 * ControlHandlerHelper.RetrieveVector2Value into InputValue. Reset sets the value back to zero,
 * and Delete nulls the action list and parent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Drasario.Common;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;

namespace Drasario.GCU3.GameController
{
    /// <summary>
    /// Control handler for the cockpit camera controller.
    /// </summary>
    public sealed class KeyboardCockpitCameraControlHandler : ICockpitCameraControlHandler
    {
        private GCU3KeyboardVehicleControllerModule _parentModule = null;
        
        private bool _isEnabled = false;
        public bool IsControlHandlerEnabled
        {
            get => _isEnabled;
            set => _isEnabled = value;
        }
        
        public Vector2 InputValue => _inputValue;
        
        private List<InputAction> _cockpitActions = new List<InputAction>();
        private Vector2 _inputValue = Vector2.zero;

        
        public KeyboardCockpitCameraControlHandler(PlayerInput playerInput, GCU3KeyboardVehicleControllerModule parentModule)
        {
            _parentModule = parentModule;
            
           // Without GCU3VehicleControllerActionSettings no actions are collected, and TryUpdate
           // then reports false every time.
           if (_parentModule.Settings.Actions is GCU3VehicleControllerActionSettings actionSettings)
           {
               foreach (var reference in actionSettings.CockpitCamera)
               {
                   // FindAction by id ties the handler to this player's copy of each referenced
                   // action.
                   _cockpitActions.Add(playerInput.actions.FindAction(reference.action.id));
               }
           }
        }

        public void Delete()
        {
            if (_cockpitActions != null)
            {
                _cockpitActions.Clear();
                // With the list gone, TryUpdate must not be called while the handler is enabled.
                _cockpitActions = null;
            }

            _parentModule = null;
        }

        public void Reset()
        {
            _inputValue = Vector2.zero;
        }
        
        public IControllerModule GetParentModule()
        {
            return _parentModule;
        }
        
        public bool TryUpdate()
        {
            // A false result means InputValue still holds whatever the last successful update or
            // Reset left there.
            if (!IsControlHandlerEnabled)
            {
                return false;
            }
            
            if (_cockpitActions.Count == 0)
            {
                return false;
            }
            
            var newInput = ControlHandlerHelper.RetrieveVector2Value(_cockpitActions);
            _inputValue = newInput;
            return true;
        }
    }
}
