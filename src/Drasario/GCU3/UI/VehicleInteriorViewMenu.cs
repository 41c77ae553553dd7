/*
 * Edge-bar menu for looking around a vehicle interior. While the menu is enabled, Update turns
 * mouse movement into camera movement through the actor module passed to Initialize, so Initialize
 * comes before the menu is enabled. Showing locks the cursor, and hiding stops the interior view,
 * drops the module and unlocks the cursor. Gamepad look is handled by the menu's context.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.GCU3.Vehicle;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.UI
{
    public sealed class VehicleInteriorViewMenu : IEdgeBarsMenu<VehicleInteriorViewMenuContext>
    {
        private VehicleInteriorViewActorModule _vehicleInteriorViewActorModule;
        public VehicleInteriorViewActorModule VehicleInteriorViewActorModule => _vehicleInteriorViewActorModule;

        protected override void OnDestroy()
        {
            _vehicleInteriorViewActorModule = null;
            base.OnDestroy();
        }

        public void Initialize(VehicleInteriorViewActorModule vehicleInteriorViewActorModule)
        {
            _vehicleInteriorViewActorModule = vehicleInteriorViewActorModule;
        }
        
        protected override void Update()
        {
            base.Update();
            // Skipped while disabled or when no mouse device is present or added.
            if (!Enabled || Mouse.current == null || !Mouse.current.added)
                return;
            
            // The delta is the mouse movement since the last frame.
            Vector2 mouseDelta = Mouse.current.delta.value;
            _vehicleInteriorViewActorModule.VehicleInteriorViewAccessor.MoveInteriorViewCameraWithMouse(mouseDelta);
        }
        
        public override void Show()
        {
            base.Show();
            Cursor.lockState = CursorLockMode.Locked;
        }

        public override void Hide()
        {
            // Because of the null check, a Hide without a module, or a second Hide after the
            // module was dropped, only unlocks the cursor and hides the menu.
            if(_vehicleInteriorViewActorModule != null)
            {
                _vehicleInteriorViewActorModule.StopViewingInterior();
                _vehicleInteriorViewActorModule = null;
            }
            Cursor.lockState = CursorLockMode.None;
            base.Hide();
        }
    }
}
