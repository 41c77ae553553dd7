/*
 * Gearbox handler for the touch controller that never requests a shift: both shift flags are fixed
 * at false, TryUpdate always returns false whatever the enable flag says, and Reset has no state
 * to clear.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class TouchGearboxControlHandler : IGearboxControlHandler
    {
        private TouchVehicleControllerModule _touchControllerModule;
        private bool _isGearboxHandlerEnabled;

        public bool IsGearboxHandlerEnabled { get => _isGearboxHandlerEnabled; set => _isGearboxHandlerEnabled = value; }

        public bool ShiftUp { get => false; }
        public bool ShiftDown { get => false; }

        public void Delete()
        {
            _touchControllerModule = null;
        }

        public TouchGearboxControlHandler(TouchVehicleControllerModule touchControllerModule)
        {
            _touchControllerModule = touchControllerModule;
        }

        public IControllerModule GetParentModule()
        {
            return (IControllerModule)_touchControllerModule;
        }

        public void Reset()
        {

        }

        public bool TryUpdate()
        {
            // Returns false even when enabled, so this handler never reports gearbox input.
            return false;
        }
    }
}
