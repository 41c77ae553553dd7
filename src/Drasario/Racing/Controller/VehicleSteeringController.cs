/*
 * Arbitrates steering among several registered handlers and writes the result to the vehicle's
 * steering input. While control is enabled, every handler is updated, and the one with the largest
 * absolute position steers with its position and raw input. If no handler qualifies, the wheel is
 * centred. While control is disabled, the handlers only get UpdateDisabled. Afterwards, every
 * handler is told which handler won and whether control was enabled.
 */
using System.Collections.Generic;
using Drasario.Vehicle;

namespace Drasario.Racing.Controller
{
    public class VehicleSteeringController : IBaseVehicleActionController
    {
        private List<ISteeringControlHandler> _steeringControlHandlers = new();
        
        
        public override void Delete()
        {
            if (_steeringControlHandlers != null)
            {
                _steeringControlHandlers.Clear();
                _steeringControlHandlers = null;
            }
            
            base.Delete();
        }

        public bool TryAddSteeringControlHandler(ISteeringControlHandler handler)
        {
            if (!_steeringControlHandlers.Contains(handler))
            {
                handler.IsSteeringHandlerEnabled = true;
                _steeringControlHandlers.Add(handler);
                return true;
            }
            
            return false;
        }

        public bool TryRemoveSteeringControlHandler(ISteeringControlHandler handler)
        {
            if (_steeringControlHandlers.Remove(handler))
            {
                handler.IsSteeringHandlerEnabled = false;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Both preventer overrides write the same value: steering is disabled exactly when the
        /// action is not enabled. The outcome therefore depends on IsActionEnabled at call time,
        /// not on which of the two methods runs.
        /// </summary>
        protected override void AddVehicleInputPreventer(VehicleInputController inputController)
        {
            inputController.Steering.IsControlDisabled = !IsActionEnabled;
        }

        protected override void RemoveVehicleInputPreventer(VehicleInputController inputController)
        {
            inputController.Steering.IsControlDisabled = !IsActionEnabled;
        }

        protected override void UpdateVehicleInput(VehicleInputController inputController)
        {
            int count = _steeringControlHandlers.Count;
            if (count == 0)
            {
                return;
            }

            ISteeringControlHandler handlerToInform = null;
            if (!inputController.Steering.IsControlDisabled)
            {
                // Because this starts at zero, only a handler with a nonzero position can be
                // picked, and a tie keeps the earlier handler. For example, positions 0.3, -0.7
                // and 0.7 select the second handler, since |0.7| is not greater than |-0.7|.
                float closestSteering = 0.0f;
                for (int i = 0; i < count; i++)
                {
                    if (_steeringControlHandlers[i].TryUpdate())
                    {
                        float newSteering = _steeringControlHandlers[i].SteeringPosition;
                        if (System.Math.Abs(newSteering) > System.Math.Abs(closestSteering))
                        {
                            closestSteering = newSteering;
                            handlerToInform = _steeringControlHandlers[i];
                        }
                    }
                }

                if (handlerToInform != null)
                {
                    Steer(inputController, handlerToInform.SteeringPosition, handlerToInform.RetrieveRawInput());
                }
                else
                {
                    // No updated handler had a nonzero position, so both the position and the raw
                    // value are reset to zero.
                    Steer(inputController, 0.0f, 0.0f);
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    _steeringControlHandlers[i].UpdateDisabled();
                }
            }
            
            // Runs after both branches. handlerToInform is null when control is disabled or no
            // handler won.
            for (int i = 0; i < _steeringControlHandlers.Count; i++)
            {
                _steeringControlHandlers[i].OnSteeringCommitted(handlerToInform, !inputController.Steering.IsControlDisabled);
            }
        }
        
        protected virtual void Steer(VehicleInputController inputController, float steering, float rawSteering)
        {
            // The raw value is recorded even when control is disabled, but Position is written
            // only while control is enabled.
            inputController.Steering.RawPosition = rawSteering;
            if (!inputController.Steering.IsControlDisabled)
            {
                inputController.Steering.Position = steering;
            }
        }
    }
}
