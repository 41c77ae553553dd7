/*
 * Bundles one native struct per input kind: braking, clutch, engine, gearbox and steering. It
 * builds them from a VehicleInputController and writes them back into that controller's
 * current-value controls.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeInputControllers
    {
        public NativeBrakingInputController Braking;
        public NativeClutchInputController Clutch;
        public NativeEngineInputController Engine;
        public NativeGearBoxInputController GearBox;
        public NativeSteeringInputController Steering;

        /// <summary>
        /// Reads from the controller's Braking, Clutch, Engine, GearBox and Steering members,
        /// copying each through its struct's Copy.
        /// </summary>
        public NativeInputControllers(VehicleInputController inputController)
        {
            Braking = new NativeBrakingInputController(inputController.Braking);
            Clutch = new NativeClutchInputController(inputController.Clutch);
            Engine = new NativeEngineInputController(inputController.Engine);
            GearBox = new NativeGearBoxInputController(inputController.GearBox);
            Steering = new NativeSteeringInputController(inputController.Steering);
        }

        /// <summary>
        /// Writes into the Current* members, not the ones the constructor read from. A round trip
        /// therefore reads one set of controls and fills the other.
        /// </summary>
        public void FillControllerFromCurrentValues(VehicleInputController inputController)
        {
            Braking.Fill(inputController.CurrentBraking);
            Clutch.Fill(inputController.CurrentClutch);
            Engine.Fill(inputController.CurrentEngine);
            GearBox.Fill(inputController.CurrentGearBox);
            Steering.Fill(inputController.CurrentSteering);
        }
    }
}
