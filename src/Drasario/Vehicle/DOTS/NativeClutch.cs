/*
 * Simulates a clutch as one output NativeShaft together with a ClutchControl whose Position scales
 * how strongly input and output are coupled. The INativeMechanism step methods do nothing here;
 * callers drive the clutch through UpdateInputData and UpdateOutputData, which set the inertia and
 * ratio each side sees, and through the velocity overloads that take NativeVehicleDynamics.
 * _clutchedVelocity is written by UpdateInputVelocity and read by UpdateOutputVelocity. When
 * moving slowly, the input update therefore has to run first in a step, or the output blends
 * toward an older value.
 */
using Drasario.Physics.DOTS;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Simulates a clutch mechanism
    /// A clutch range between a disengaged or engaged state, in this engaged state it can have different sub-state defining how it can affect the output velocity. 
    /// </summary>
    public struct NativeClutch : INativeMechanism
    {
        private MechanismIds _mechanismIds;
        private NativeShaft _nativeShaftOutput;
        private ClutchControl _clutchControl;
        /// <summary>
        /// Gear inertias added to the shaft anchor inertias by GetInertiaInput and
        /// GetInertiaOutput.
        /// </summary>
        private float _inertiaClutchGearInput;      // 4 bytes
        private float _inertiaClutchGearOutput;     // 4 bytes
        /// <summary>
        /// Inertia-weighted shared velocity of both sides, saved by UpdateInputVelocity for the
        /// slow-motion blend in UpdateOutputVelocity.
        /// </summary>
        private float _clutchedVelocity;            // 4 bytes
        
        public int Id => _mechanismIds.Id;
        public int InputId => _mechanismIds.InputId;
        public int4 OutputIds => _mechanismIds.OutputIds;
        
        internal NativeShaft NativeShaftOutput { get => _nativeShaftOutput; set => _nativeShaftOutput = value; }
        internal bool IsEngaging => _clutchControl.State == ClutchState.Engaging;
        internal bool IsDisengaged => _clutchControl.State == ClutchState.Disengaged;
        internal bool IsOutputVelocityControlled => _nativeShaftOutput.IsOutputVelocityControlled;
        internal bool IsInputVelocityControlled => _nativeShaftOutput.IsInputVelocityControlled;
        internal ClutchControl Control {get => _clutchControl; set=> _clutchControl = value;}
        
        public ClutchState ControlState { get => _clutchControl.State; internal set => _clutchControl.State = value; }
        internal float ControlPosition { set => _clutchControl.Position = value; }
        internal float ControlStateTimer { set => _clutchControl.StateTimer = value; }
        internal float ControlPedalPosition { set => _clutchControl.PedalPosition = value; }
        
        internal void Init(int id, int inputId)
        {
            _mechanismIds   =  new MechanismIds(id, inputId);
            _nativeShaftOutput.Init();
            // Every clutch starts out as Automatic; ApplyData then loads the configured control
            // data.
            _clutchControl.Init(ClutchType.Automatic);
        }
        
        internal void ApplyData(ClutchMechanismData clutchData)
        {
            _nativeShaftOutput.ApplyData(clutchData.OutputShaftData);
            _clutchControl.ApplyData(clutchData);
            _inertiaClutchGearInput = clutchData.GetInertia(ClutchGear.Input);
            _inertiaClutchGearOutput = clutchData.GetInertia(ClutchGear.Output);
        }
        
        public void AddOutputId(int id)
        {
            _mechanismIds.AddOuputId(id);
        }
        
        public void UpdateControl(float deltaTime)
        {
            _clutchControl.Update(deltaTime);
        }
        
        #region INativeMechanism

        public void PreSimulate(float deltaTime, DynamicsSimulationMode dynamicsSimulationMode, ref NativeVehicleDynamics nativeDynamics)
        {
            // Nothing to do
        }

        public void Simulate(float timeStep, DynamicsSimulationMode dynamicsSimulationMode, NativeShaft inputShaft, ref NativeVehicleDynamics nativeDynamics)
        {
            // Nothing to do
        }

        public void PostSimulate(float deltaTime, DynamicsSimulationMode dynamicsSimulationMode, NativeShaft inputShaft, ref NativeVehicleDynamics nativeDynamics)
        {
            // Nothing to do
        }
        
        internal void UpdateInputData(ref NativeShaft inputShaft)
        {
            var inertiaInputShaft = GetInertiaInput(inputShaft);
            var inertiaOutputShaft = GetInertiaOutput(_nativeShaftOutput);
            // Position 1 leaves only the gear inertia. Position 0 gives the gear inertia plus the
            // whole output-side inertia, since Ii·Io/Ii = Io. For example Ii = 0.2, Io = 0.3, p =
            // 0.5 adds 0.5·0.06/(0.15+0.2) ≈ 0.086.
            var newInputInertia = _inertiaClutchGearInput + (1.0f - _clutchControl.Position) * inertiaInputShaft * inertiaOutputShaft / (_clutchControl.Position * inertiaOutputShaft + inertiaInputShaft);
            // The output ratio seen by the input shaft shrinks linearly with Position and reaches
            // 0 at Position 1.
            var newInputOutputShaftRatio = (1.0f - _clutchControl.Position) * _nativeShaftOutput.OutputNativeShaftAnchor.Ratio;
            inputShaft.UpdateDataOutputAnchor(newInputInertia, newInputOutputShaftRatio);
        }
        
        internal void UpdateOutputData(NativeShaft inputShaft)
        {
            var inertiaInputShaft = GetInertiaInput(inputShaft);
            var inertiaOutputShaft = GetInertiaOutput(_nativeShaftOutput);
            // A zero or negative sum leaves the output inertia at 0 instead of dividing by it.
            var inertiaSum = _clutchControl.Position * inertiaInputShaft + inertiaOutputShaft;
            var newInertiaOuputShaft = 0.0f;
            if (inertiaSum > 0.0f)
            {
                newInertiaOuputShaft = _inertiaClutchGearOutput + (1.0f - _clutchControl.Position) * inertiaInputShaft * inertiaOutputShaft / inertiaSum;
            }
            
            // Mirrors the input side: the input anchor ratio is scaled by 1 - Position.
            var newOuputInputShaftRatio = (1.0f - _clutchControl.Position) * inputShaft.InputNativeShaftAnchor.Ratio;
            _nativeShaftOutput.UpdateDataInputAnchor(newInertiaOuputShaft, newOuputInputShaftRatio);
        }
        
        public void UpdateInputVelocity()
        {
            // Nothing to do
        }

        public void UpdateOutputVelocity()
        {
            // Nothing to do
        }
        
        /// <summary>
        /// When the clutch is disengaged, the input velocity is simply re-set as uncontrolled.
        /// Otherwise, when moving slowly or while engaging with mixing allowed, the velocity is
        /// blended. Both inertias come from the clutch's own output shaft.
        /// </summary>
        public void UpdateInputVelocity(NativeVehicleDynamics nativeDynamics, NativeShaft outputShaft, bool updateClutchedVelocity = false)
        {
            if (IsDisengaged == false)
            {
                if (nativeDynamics.IsMovingSlowly ||
                    (IsEngaging && _clutchControl.AllowMixingInputOutputVelocities))
                {
                    var inertiaInput = GetInertiaInput(_nativeShaftOutput);
                    var inertiaOutput = GetInertiaOutput(_nativeShaftOutput);

                    // Inertia-weighted mean: Ii = 0.2 at 100 and Io = 0.3 at 50 give (20 + 15)/0.5
                    // = 70.
                    var engagedVelocity = (inertiaInput * _nativeShaftOutput.InputVelocity + inertiaOutput * _nativeShaftOutput.OutputVelocity) / (inertiaInput + inertiaOutput);
                    
                    _clutchedVelocity = engagedVelocity;
                    // Position 0 gives the shared velocity and Position 1 keeps the shaft's own
                    // input velocity; with the values above, p = 0.25 gives 70 + 0.25·30 = 77.5.
                    SetInputVelocity(Mathf.Lerp(_clutchedVelocity, _nativeShaftOutput.InputVelocity, _clutchControl.Position), false);
                }
                else
                {
                    _nativeShaftOutput.UpdateInputVelocity();
                }
            }
            else
            {
                _nativeShaftOutput.SetInputVelocity(_nativeShaftOutput.InputVelocity, false);
            }
        }

        public void UpdateOutputVelocity(in NativeVehicleDynamics nativeDynamics, NativeShaft inputShaft)
        {
            // A disengaged clutch leaves the output velocity unchanged.
            if (IsDisengaged == false)
            {
                if (nativeDynamics.IsMovingSlowly)
                {
                    // Same Position blend as the input side, using the _clutchedVelocity stored by
                    // the last input update.
                    SetOutputVelocity(Mathf.Lerp(_clutchedVelocity, _nativeShaftOutput.OutputVelocity, _clutchControl.Position), false);
                }
                else
                {
                    _nativeShaftOutput.UpdateOutputVelocity();
                }
            }
        }
        
        public void SetOutputVelocity(float velocity, bool isOutputVelocityControlled)
        {
            _nativeShaftOutput.SetOutputVelocity(velocity, isOutputVelocityControlled);           
        }

        public void SetInputVelocity(float velocity, bool isOutputVelocityControlled)
        {
            _nativeShaftOutput.SetInputVelocity(velocity, isOutputVelocityControlled);
        }

        public float GetOutputVelocity()
        {
            return _nativeShaftOutput.OutputVelocity;
        }

        public float GetInputVelocity()
        {
            return _nativeShaftOutput.InputVelocity;
        }

        #endregion
        /// <summary>
        /// Gear input inertia plus the input-anchor inertia of the given shaft.
        /// </summary>
        private float GetInertiaInput(NativeShaft inputShaft)
        {
            return _inertiaClutchGearInput + inputShaft.InputNativeShaftAnchor.Inertia;
        }

        /// <summary>
        /// Gear output inertia plus the output-anchor inertia of the given shaft.
        /// </summary>
        private float GetInertiaOutput(NativeShaft outputShaft)
        {
            return _inertiaClutchGearOutput + outputShaft.OutputNativeShaftAnchor.Inertia;
        }

        internal void Reset()
        {
            // Only the control is reset; shaft velocities and _clutchedVelocity are kept.
            _clutchControl.Reset();
        }

        internal void PostSetMotion()
        {
        }

        internal void OverwritePosition(float position, float stateTimer = 0)
        {
            // Hands the new position and state timer to the control directly; the timer defaults
            // to 0.
            _clutchControl.OverwritePosition(position, stateTimer);
        }
    }
}
