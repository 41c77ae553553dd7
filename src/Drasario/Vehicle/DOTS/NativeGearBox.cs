/*
 * Models a gearbox that links an input shaft to its one output shaft through the selected gear
 * ratio and a final ratio, and reflects inertia and velocity across that link. Ratio values come
 * from shared arrays, each indexed by a ratio id; the selected id is held in the embedded control.
 * UpdateInputData first caches the overall ratios and then gives the input shaft the inertia it
 * sees downstream. UpdateOutputData and the two velocity updates read those cached ratios, so
 * UpdateInputData has to run before them in each step. Init, ApplyData, ApplyCopyData and Reset
 * zero the cached ratios, which decouples the velocity updates until UpdateInputData runs again.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeGearBox : INativeMechanism
    {
        private MechanismIds _mechanismIds;
        private NativeShaft _nativeShaftOutput;
        /// <summary>
        /// Selected-ratio lookups index these four arrays by GearBoxRatio cast to int, and the
        /// final-ratio lookups use the Final slot, so each array needs an entry at every id used.
        /// The inverse and square forms are read straight from the arrays and are never computed
        /// here.
        /// </summary>
        private BlobAssetReference<NativeArray<float>> _ratioArrayBlobAssetReference;
        private BlobAssetReference<NativeArray<float>> _invRatioArrayBlobAssetReference;
        private BlobAssetReference<NativeArray<float>> _squareRatioArrayBlobAssetReference;
        private BlobAssetReference<NativeArray<float>> _invSquareRatioArrayBlobAssetReference;
        /// <summary>
        /// Caches InvRatio * InvFinalRatio, which maps input velocity to output velocity. It is 0
        /// from Init, ApplyData, ApplyCopyData and Reset until UpdateGlobalRatios runs.
        /// </summary>
        private float _globalRatioOutputInput;
        /// <summary>
        /// Caches Ratio * FinalRatio, which maps output velocity back to input velocity, under the
        /// same zero rule as the field above.
        /// </summary>
        private float _globalRatioInputOutput;
        /// <summary>
        /// Indexed by GearBoxGear cast to int, with one inertia each for the input, idler and
        /// output gears.
        /// </summary>
        private BlobAssetReference<NativeArray<float>> _gearInertiaArrayBlobAssetReference;
        private GearBoxControl _control;

        #region Properties

        public int Id { get { return _mechanismIds.Id; } }

        public int InputId { get { return _mechanismIds.InputId; } }

        public int4 OutputIds { get { return _mechanismIds.OutputIds; } }

        internal NativeShaft NativeShaftOutput
        {
            get { return _nativeShaftOutput; }
            set { _nativeShaftOutput = value; }
        }

        public bool IsOutputVelocityControlled { get { return _nativeShaftOutput.IsOutputVelocityControlled; } }

        public bool IsInputVelocityControlled { get { return _nativeShaftOutput.IsInputVelocityControlled; } }

        public float OutputShaftVelocity { get { return NativeShaftOutput.OutputVelocity; } }

        public GearBoxRatio RatioId
        {
            get { return _control.SelectedRatio; }
            set { _control.SelectedRatio = value; }
        }

        public bool IsAtReverseState { get { return _control.SelectedRatio == GearBoxRatio.Reverse; } }

        public bool IsAtNeutralState { get { return _control.SelectedRatio == GearBoxRatio.Neutral; } }

        public float Ratio { get { return _ratioArrayBlobAssetReference.Value[(int)_control.SelectedRatio]; } }

        public float InvRatio { get { return _invRatioArrayBlobAssetReference.Value[(int)_control.SelectedRatio]; } }

        public float FinalRatio { get { return _ratioArrayBlobAssetReference.Value[(int)GearBoxRatio.Final]; } }

        public float InvFinalRatio { get { return _invRatioArrayBlobAssetReference.Value[(int)GearBoxRatio.Final]; } }

        /// <summary>
        /// Uses the control's MaxRatio rather than the selected ratio, so the value does not change
        /// when the driver shifts.
        /// </summary>
        public float InvMaxRatio { get { return _invRatioArrayBlobAssetReference.Value[(int)_control.MaxRatio]; } }

        public float InvSquareRatio { get { return _invSquareRatioArrayBlobAssetReference.Value[(int)_control.SelectedRatio]; } }

        public float SquareRatio { get { return _squareRatioArrayBlobAssetReference.Value[(int)_control.SelectedRatio]; } }

        public float SquareFinalRatio { get { return _squareRatioArrayBlobAssetReference.Value[(int)GearBoxRatio.Final]; } }

        public float InvSquareFinalRatio { get { return _invSquareRatioArrayBlobAssetReference.Value[(int)GearBoxRatio.Final]; } }

        public bool IsAutomatic { get { return _control.GearBoxType == GearBoxType.Automatic; } }

        public float GlobalRatioInputOutput { get { return _globalRatioInputOutput; } }

        public GearBoxState ControlState { get { return _control.State; } }

        internal float GlobalRatioOutputInput { get { return _globalRatioOutputInput; } }

        public GearBoxControl GearBoxControl { get { return _control; } }

        #endregion Properties

        #region Init

        /// <summary>
        /// Zeroing the cached ratios here means velocity propagation does nothing useful until
        /// UpdateInputData has computed them.
        /// </summary>
        internal void Init(int id,int inputId)
        {
            _mechanismIds = new MechanismIds(id,inputId);
            _control.Init();

            _globalRatioOutputInput = 0.0f;
            _globalRatioInputOutput = 0.0f;
        }

        #endregion Init

        #region Apply

        /// <summary>
        /// The output shaft and the control are updated first. The control gets the ratio and
        /// red-line velocity arrays directly, so it does not depend on the cached references set
        /// below. The cached ratios are then cleared, because the new tables make the old products
        /// invalid.
        /// </summary>
        internal void ApplyData(GearBoxMechanismData gearBoxData, GearBoxRatios gearBoxRatios, DynamicSettings settings)
        {
            _nativeShaftOutput.ApplyData(gearBoxData.OutputShaftData);
            _control.ApplyData(gearBoxData, gearBoxRatios.RatioArrayBlobAssetReference, gearBoxRatios.LongitudinalVelocityAtRedLineArrayBlobAssetReference, settings);

            _ratioArrayBlobAssetReference = gearBoxRatios.RatioArrayBlobAssetReference;
            _invRatioArrayBlobAssetReference = gearBoxRatios.InvRatioArrayBlobAssetReference;
            _squareRatioArrayBlobAssetReference = gearBoxRatios.SquareRatioArrayBlobAssetReference;
            _invSquareRatioArrayBlobAssetReference = gearBoxRatios.InvSquareRatioArrayBlobAssetReference;
            _gearInertiaArrayBlobAssetReference = gearBoxRatios.GearInertiaNativeArrayBlobAssetReference;

            _globalRatioOutputInput = 0.0f;
            _globalRatioInputOutput = 0.0f;

            ApplyDynamicSettings(settings, gearBoxData);
        }

        /// <summary>
        /// Has the same steps in the same order as ApplyData, including clearing the cached ratios.
        /// </summary>
        internal void ApplyCopyData(GearBoxMechanismData gearBoxData, GearBoxRatios gearBoxRatios, DynamicSettings settings)
        {
            _nativeShaftOutput.ApplyData(gearBoxData.OutputShaftData);
            _control.ApplyData(gearBoxData, gearBoxRatios.RatioArrayBlobAssetReference, gearBoxRatios.LongitudinalVelocityAtRedLineArrayBlobAssetReference, settings);

            _ratioArrayBlobAssetReference = gearBoxRatios.RatioArrayBlobAssetReference;
            _invRatioArrayBlobAssetReference = gearBoxRatios.InvRatioArrayBlobAssetReference;
            _squareRatioArrayBlobAssetReference = gearBoxRatios.SquareRatioArrayBlobAssetReference;
            _invSquareRatioArrayBlobAssetReference = gearBoxRatios.InvSquareRatioArrayBlobAssetReference;
            _gearInertiaArrayBlobAssetReference = gearBoxRatios.GearInertiaNativeArrayBlobAssetReference;

            _globalRatioOutputInput = 0.0f;
            _globalRatioInputOutput = 0.0f;

            ApplyDynamicSettings(settings, gearBoxData);
        }

        internal void ApplyDynamicSettings(DynamicSettings settings, GearBoxMechanismData gearBoxData)
        {
            _control.ApplyDynamicSettings(settings, gearBoxData);
        }

        /// <summary>
        /// Passes only the gearbox part of the controller data (shift down, shift up, gearbox type)
        /// to the control.
        /// </summary>
        public void ApplyInputControllerData(in NativeInputControllers inputControllerData)
        {
            _control.SetControlFromInput(inputControllerData.GearBox.ShiftDown, inputControllerData.GearBox.ShiftUp, inputControllerData.GearBox.GearBoxType);
        }

        public void AddOutputId(int id)
        {
            _mechanismIds.AddOuputId(id);
        }

        #endregion Apply

        #region Update

        /// <summary>
        /// The thresholds compare squared longitudinal velocity, so they mean |v| &lt;= 2 and |v|
        /// &lt;= 1 and work in both directions. For example, v = -1.5 gives 2.25, so the first flag
        /// is true and the second is false.
        /// </summary>
        public void UpdateControl(float deltaTime,
            DynamicsSimulationMode dynamicsSimulationMode,
            NativeVehicleDynamics nativeDynamics,
            float redLineWithRpmScale,
            bool engineAtRedLine,
            bool isEngineVelocityNotGreaterThanIdleVelocity,
            ref EngineControl engineControl,
            ref ClutchControl clutchControl,
            ref BrakingControl brakingControl)
        {
            var isMovingSlowlyOrHasLowVelocity = math.square(nativeDynamics.LongitudinalVelocity) <= 4.0f;
            var isMovingVerySlowly = math.square(nativeDynamics.LongitudinalVelocity) <= 1.0f;

            _control.UpdateControl(nativeDynamics.IsMovingSlowly,
                isMovingSlowlyOrHasLowVelocity,
                isMovingVerySlowly,
                deltaTime,
                OutputShaftVelocity,
                redLineWithRpmScale,
                engineAtRedLine,
                nativeDynamics.LongitudinalVelocity,
                isEngineVelocityNotGreaterThanIdleVelocity,
                nativeDynamics.IsMotionLocked,
                ref engineControl,
                ref clutchControl,
                ref brakingControl);
        }

        public void PreSimulate(float deltaTime, DynamicsSimulationMode dynamicsSimulationMode, ref NativeVehicleDynamics nativeDynamics)
        {
        }

        public void Simulate(float timeStep, DynamicsSimulationMode dynamicsSimulationMode, NativeShaft inputShaft, ref NativeVehicleDynamics nativeDynamics)
        {
        }

        public void PostSimulate(float deltaTime, DynamicsSimulationMode dynamicsSimulationMode, NativeShaft inputShaft, ref NativeVehicleDynamics nativeDynamics)
        {

        }

        /// <summary>
        /// Drives the input from the output. For example, ratio 3 and final 4 give a cached 12, so
        /// an output of 10 sets the input to 120, and the input inherits the output's control flag.
        /// When the cached value is 0, the input keeps its own velocity but is marked as not
        /// controlled, which cuts it off from the output.
        /// </summary>
        public void UpdateInputVelocity()
        {
            if (GlobalRatioInputOutput != 0.0f)
            {
                var velocity = GlobalRatioInputOutput * _nativeShaftOutput.OutputVelocity;
                _nativeShaftOutput.SetInputVelocity(velocity, _nativeShaftOutput.IsOutputVelocityControlled);
            }
            else
            {
                _nativeShaftOutput.SetInputVelocity(_nativeShaftOutput.InputVelocity, false);
            }
        }

        public void UpdateOutputVelocity()
        {
            // Reverses the mapping: an input of 120 with ratios 3 and 4 gives 120 / 12 = 10.
            // Unlike UpdateInputVelocity there is no else branch, so with a zero cached ratio the
            // output velocity and its flag are left as they are.
            if (_globalRatioOutputInput != 0.0f)
            {
                var velocity = _globalRatioOutputInput * _nativeShaftOutput.InputVelocity;
                // Carries the input's control flag to the output, because it is driven through the
                // gearbox from the input side.
                _nativeShaftOutput.SetOutputVelocity(velocity, _nativeShaftOutput.IsInputVelocityControlled);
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

        /// <summary>
        /// Reads the ratio selected at the moment of the call. A change to RatioId only reaches
        /// velocity propagation after the next UpdateInputData.
        /// </summary>
        private void UpdateGlobalRatios()
        {
            _globalRatioOutputInput = InvRatio * InvFinalRatio;
            _globalRatioInputOutput = Ratio * FinalRatio;
        }

        #endregion Update

        #region Get

       /// <summary>
       /// Input-side inertia is the input gear plus the idler and the whole output side, each
       /// scaled down by the squared ratios. For example, with ratio 2, final 4, input gear 0.1,
       /// idler 0.05 and output side 1.6, the result is 0.1 + (0.05 + 1.6/16)/4 = 0.1375. The
       /// output side already includes the output gear.
       /// </summary>
       internal void UpdateInputData(ref NativeShaft inputShaft)
        {
            // Has to come first, because the velocity factor below and the later UpdateOutputData
            // and velocity updates read the cached ratios.
            UpdateGlobalRatios();

            float inertia = GetGearInertia(GearBoxGear.Input);
            inertia += InvSquareRatio * (GetGearInertia(GearBoxGear.Idler) + InvSquareFinalRatio * GetOutputInertia(_nativeShaftOutput));
            float velocityToOtherWheel = _globalRatioOutputInput * NativeShaftOutput.OutputNativeShaftAnchor.Ratio;

            inputShaft.UpdateDataOutputAnchor(inertia, velocityToOtherWheel);
        }

        /// <summary>
        /// Mirrors UpdateInputData from the output side: the output gear, plus final² times (idler
        /// + ratio² times the input side), where the input side is the input gear plus the input
        /// anchor's inertia. It uses the cached input-to-output ratio, so it relies on
        /// UpdateInputData having run earlier in the same step. It writes into this gearbox's own
        /// output shaft and only reads the input shaft passed in.
        /// </summary>
        internal void UpdateOutputData(NativeShaft inputShaft)
        {
            float inertia = GetGearInertia(GearBoxGear.Output);
            inertia += SquareFinalRatio * (GetGearInertia(GearBoxGear.Idler) + SquareRatio * GetInputInertia(inputShaft));
            float velocityToOtherWheel = _globalRatioInputOutput * inputShaft.InputNativeShaftAnchor.Ratio;

            _nativeShaftOutput.UpdateDataInputAnchor(inertia, velocityToOtherWheel);

        }

        private float GetGearInertia(GearBoxGear gear)
        {
            return _gearInertiaArrayBlobAssetReference.Value[(int)gear];
        }

        private float GetInputInertia(NativeShaft nativeShaftInput)
        {
            return GetGearInertia(GearBoxGear.Input) + nativeShaftInput.InputNativeShaftAnchor.Inertia;
        }

        private float GetOutputInertia(NativeShaft nativeShaftOutput)
        {
            return GetGearInertia(GearBoxGear.Output) + nativeShaftOutput.OutputNativeShaftAnchor.Inertia;
        }

        /// <summary>
        /// Looks up any ratio id without regard to the current selection, so callers can query
        /// gears that are not engaged.
        /// </summary>
        internal float GetInvRatio(GearBoxRatio ratioId)
        {
            return _invRatioArrayBlobAssetReference.Value[(int)ratioId];
        }

        #endregion Get

        #region NextFrame

        /// <summary>
        /// Clears the cached ratios as well as the control state. Until UpdateInputData runs,
        /// UpdateInputVelocity marks the input as not controlled and UpdateOutputVelocity leaves
        /// the output unchanged.
        /// </summary>
        internal void Reset()
        {
            _globalRatioOutputInput = 0.0f;
            _globalRatioInputOutput = 0.0f;

            _control.Reset();
        }

        #endregion NextFrame

        #region Animations

        internal void PostSetMotion()
        {
            _control.PostSetMotion();
        }

        #endregion Animations

    }
}
