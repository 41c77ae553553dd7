/*
 * Supplies the accelerator amount for the touch controller. Each enabled TryUpdate reads the
 * accelerator's touch pressure from the module, stores it as the pedal position, and asks the
 * module to show or hide the accelerator control depending on whether the value is nonzero. The
 * commit callback is forwarded to the module. Delete drops the module, so nothing may be called on
 * the handler afterwards.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class TouchEngineControlHandler : IEngineControlHandler
    {
        private TouchVehicleControllerModule _touchControllerModule;
        private bool _isEngineHandlerEnabled;
        /// <summary>
        /// Keeps the last pressure read while enabled; Reset sets it back to 0.
        /// </summary>
        private float _enginePedalPosition = 0f;

        public bool IsEngineHandlerEnabled { get => _isEngineHandlerEnabled; set => _isEngineHandlerEnabled = value; }
        public float EnginePedalPosition { get => _enginePedalPosition; }

        public void Delete()
        {
            _touchControllerModule = null;
        }

        public TouchEngineControlHandler(TouchVehicleControllerModule touchControllerModule)
        {
            _touchControllerModule = touchControllerModule;
        }

        public IControllerModule GetParentModule()
        {
            return (IControllerModule)_touchControllerModule;
        }

        public void OnEnginePedalPositionCommitted(IEngineControlHandler committedHandler, bool isEngineControlEnabled)
        {
            // Forwards the commit to the module, so the module rather than this handler reacts to
            // which engine handler won.
            _touchControllerModule.OnEnginePedalPositionCommitted(committedHandler, isEngineControlEnabled);
        }

        public void Reset()
        {
            _enginePedalPosition = 0f;
        }

        public bool TryUpdate()
        {
            if (!IsEngineHandlerEnabled)
            {
                return false;
            }

            // The position is refreshed only while enabled; a disabled handler keeps its last
            // value until Reset.
            _enginePedalPosition = RetrieveEnginePedalRawInput();
            // The visibility request is sent on every enabled update, with false when the pressure
            // is zero.
            _touchControllerModule.RequestControlShown(TouchVehicleControllerModule.Control.Accelerator, _enginePedalPosition != 0);

            return _enginePedalPosition != 0;
        }

        public float RetrieveEnginePedalRawInput()
        {
            // A UID of -1 or lower means no touch is bound to the accelerator, so the result is 0
            // without querying pressure.
            if (_touchControllerModule.GetPedalUID(TouchVehicleControllerModule.Control.Accelerator) > -1)
            {
                return _touchControllerModule.GetPressure(TouchVehicleControllerModule.Control.Accelerator);
            }
            else
            {
                return 0f;
            }
        }
    }
}
