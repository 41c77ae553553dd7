/*
 * Models a two-output differential as a drivetrain mechanism with one input side and two output
 * shafts. Gear inertias, ratios and squared ratios are read from shared blob arrays indexed by the
 * DifferentialGear and DifferentialGearRatio enums. UpdateInputVelocity folds the two output
 * velocities back to the input through the inverse ratio, and UpdateOutputVelocity spreads the
 * input velocity to both outputs, biased by the primacy value. The Update*Data methods recompute
 * the carrier inertia and push the effective inertia and ratio onto the neighbouring shaft
 * anchors. Init must run before any ratio or inertia lookup, because only Init assigns the blob
 * references.
 */
using System;
using Drasario.DOTS;
using Unity.Mathematics;
using UnityEngine;
using Drasario.Physics.DOTS;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    [System.Serializable]
    internal struct NativeDifferential : INativeMechanism
    {
        public int Id
        {
            get
            {
                return _mechanismIds.Id;
            }
        }

        public int InputId
        {
            get
            {
                return _mechanismIds.InputId;
            }
        }

        public int4 OutputIds
        {
            get
            {
                return _mechanismIds.OutputIds;
            }
        }

        public NativeShaft NativeShaftOutputFirst
        {
            get
            {
                return _nativeFirstShaftOutput;
            }
            set
            {
                _nativeFirstShaftOutput = value;
            }
        }

        public NativeShaft NativeShaftOutputSecond
        {
            get
            {
                return _nativeSecondShaftOutput;
            }
            set
            {
                _nativeSecondShaftOutput = value;
            }
        }

        /// <summary>
        /// True when either output shaft reports a controlled output velocity, so a single
        /// controlled wheel side makes the whole differential count as controlled.
        /// </summary>
        public bool IsOutputVelocityControlled
        {
            get
            {
                return _nativeFirstShaftOutput.IsOutputVelocityControlled
                    || _nativeSecondShaftOutput.IsOutputVelocityControlled;
            }
        }

        public bool IsInputVelocityControlled
        {
            get
            {
                return _nativeFirstShaftOutput.IsInputVelocityControlled
                    || _nativeSecondShaftOutput.IsInputVelocityControlled;
            }
        }

        public float DrivenCoefficientFirst
        {
            get
            {
                return _drivenCoefficientFirst;
            }
        }

        /// <summary>
        /// Reads the InputCarrier entry of the ratio blob. UpdateOutputVelocity multiplies by it to
        /// go from input to output.
        /// </summary>
        public float InputOutputRatio
        {
            get
            {
                return GetGearRatio(DifferentialGearRatio.InputCarrier);
            }
        }

        /// <summary>
        /// Reciprocal of InputOutputRatio, used to go from output to input. A ratio of 4 gives
        /// 0.25.
        /// </summary>
        public float OutputInputRatio
        {
            get
            {
                return 1.0f / GetGearRatio(DifferentialGearRatio.InputCarrier);
            }
        }

        /// <summary>
        /// Gear inertia of this output plus the inertia of the anchor at the far end of the first
        /// output shaft.
        /// </summary>
        public float FirstOutputInertia
        {
            get
            {
                return GetGearInertia(DifferentialGear.FirstOutput) + FirstOutputShaftOutputShaftAnchor.Inertia;
            }
        }

        public float SecondOutputInertia
        {
            get
            {
                return GetGearInertia(DifferentialGear.SecondOutput) + SecondOutputShaftOutputShaftAnchor.Inertia;
            }
        }

        public NativeShaftAnchor FirstOutputShaftOutputShaftAnchor
        {
            get
            {
                return _nativeFirstShaftOutput.OutputNativeShaftAnchor;
            }
        }

        public NativeShaftAnchor SecondOutputShaftOutputShaftAnchor
        {
            get
            {
                return _nativeSecondShaftOutput.OutputNativeShaftAnchor;
            }
        }

        /// <summary>
        /// Carrier inertia starts at zero and stays stale until one of the Update*Data methods
        /// calls UpdateGearInertias.
        /// </summary>
        internal void Init(int id, int inputId, DifferentialRatios differentialRatios)
        {
            _mechanismIds = new MechanismIds(id, inputId);

            _nativeFirstShaftOutput.Init();
            _nativeSecondShaftOutput.Init();

            _carrierInertia = 0.0f;
            _gearInertiaArrayBlobAssetReference = differentialRatios.GearInertiaArrayBlobAssetReference;
            _gearRatioArrayBlobAssetReference = differentialRatios.GearRatioArrayBlobAssetReference;
            _squareGearRatioArrayBlobAssetReference = differentialRatios.SquareGearRatioArrayBlobAssetReference;
        }

        /// <summary>
        /// Maps the velocity ratio r to 2(r-1)/(r+1). With r = 1 the primacy is 0 and the outputs
        /// split evenly. With r = 3 the primacy is 2·2/4 = 1, so UpdateOutputVelocity gives the
        /// first output 1.5× and the second 0.5× of the plain ratio velocity.
        /// </summary>
        internal void ApplyData(DifferentialMechanismData differentialData, float drivenCoefficientFirst, float outputVelocityRatio)
        {
            _primacy = 2.0f * (outputVelocityRatio - 1.0f) / (outputVelocityRatio + 1.0f);

            // Weight of the first output when blending velocities back to the input. The second
            // output gets 1 minus this weight.
            _drivenCoefficientFirst = drivenCoefficientFirst;
            _nativeFirstShaftOutput.ApplyData(differentialData.FirstOutputShaftData);
            _nativeSecondShaftOutput.ApplyData(differentialData.SecondOutputShaftData);
        }

        public void AddOutputId(int id)
        {
            _mechanismIds.AddOuputId(id);
        }

        /// <summary>
        /// The differential has no per-step work of its own. Velocities and inertias are driven
        /// through the Update* calls.
        /// </summary>
        public void PreSimulate(float deltaTime,
                                DynamicsSimulationMode dynamicsSimulationMode,
                                ref NativeVehicleDynamics nativeDynamics)
        {

        }

        public void Simulate(float timeStep, 
                             DynamicsSimulationMode dynamicsSimulationMode, 
                             NativeShaft inputShaft, 
                             ref NativeVehicleDynamics nativeDynamics)
        {

        }

        public void PostSimulate(float deltaTime,
                                 DynamicsSimulationMode dynamicsSimulationMode,
                                 NativeShaft inputShaft,
                                 ref NativeVehicleDynamics nativeDynamics)
        {

        }

        private float GetGearInertia(DifferentialGear differentialGear)
        {
            return _gearInertiaArrayBlobAssetReference.Value[(int)differentialGear];
        }

        public float GetInputInertia(NativeShaft inputShaft)
        {
            return GetGearInertia(DifferentialGear.Input) + inputShaft.InputNativeShaftAnchor.Inertia;
        }

        private void UpdateGearInertias(NativeShaft inputShaft)
        {
            // Carrier inertia is the carrier gear, plus the input side reflected by the squared
            // ratio, plus both output sides. Example: carrier 0.1, squared ratio 9, input 0.2,
            // outputs 1 and 1 gives 0.1 + 1.8 + 2 = 3.9. The squared ratio comes from its own blob
            // array rather than from squaring GetGearRatio, so the two arrays must agree.
            _carrierInertia = GetGearInertia(DifferentialGear.Carrier) +
                              GetSquareGearRatio(DifferentialGearRatio.InputCarrier) * GetInputInertia(inputShaft) +
                              (FirstOutputInertia + SecondOutputInertia);
        }

        public void UpdateInputVelocity()
        {
            // Weighted mean of the two output velocities, scaled to the input side. With outputs
            // 100 and 80, a coefficient of 0.5 and a ratio of 4, this is 0.25 × 90 = 22.5.
            var newInputValue = OutputInputRatio * (_nativeFirstShaftOutput.OutputVelocity * _drivenCoefficientFirst +
                                _nativeSecondShaftOutput.OutputVelocity * (1.0f - _drivenCoefficientFirst));

            // Both shafts receive the same input velocity, and each keeps its own
            // output-controlled flag.
            _nativeFirstShaftOutput.SetInputVelocity(newInputValue, _nativeFirstShaftOutput.IsOutputVelocityControlled);
            _nativeSecondShaftOutput.SetInputVelocity(newInputValue, _nativeSecondShaftOutput.IsOutputVelocityControlled);
        }

        public void UpdateOutputVelocity()
        {
            var firstValue = 0.0f;
            var secondValue = 0.0f;
            var inputOutputRatio = InputOutputRatio;
            // Half the primacy is added to the first output and subtracted from the second, so the
            // two shares stay symmetric around the plain ratio velocity.
            var drivenSlipCoefficient = 0.5f * _primacy;
            // The exact equality only holds when one shaft takes all of the drive. The driven
            // shaft then follows its input, while the other keeps its own output velocity.
            if (_drivenCoefficientFirst == 0.0f || _drivenCoefficientFirst == 1.0f)
            {
                // Mathf.Lerp clamps its t to 0..1, so with a coefficient of exactly 0 or 1 each
                // Lerp returns one of its endpoints.
                firstValue = Mathf.Lerp(_nativeFirstShaftOutput.OutputVelocity, inputOutputRatio * _nativeFirstShaftOutput.InputVelocity * (1.0f + drivenSlipCoefficient), _drivenCoefficientFirst);
                secondValue = Mathf.Lerp(_nativeSecondShaftOutput.OutputVelocity, inputOutputRatio * _nativeSecondShaftOutput.InputVelocity * (1.0f - drivenSlipCoefficient), 1.0f - _drivenCoefficientFirst);
            }
            else
            {
                // Example: input 10, ratio 4 and primacy 0 give 40 on both outputs. With primacy 1
                // the outputs become 60 and 20.
                firstValue = inputOutputRatio * _nativeFirstShaftOutput.InputVelocity * (1.0f + drivenSlipCoefficient);
                secondValue = inputOutputRatio * _nativeSecondShaftOutput.InputVelocity * (1.0f - drivenSlipCoefficient);
            }

            // Velocities derived here are written as not output-controlled.
            _nativeFirstShaftOutput.SetOutputVelocity(firstValue, false);
            _nativeSecondShaftOutput.SetOutputVelocity(secondValue, false);
        }

        public void SetFirstOutputVelocity(float velocity,
                                           bool isOutputVelocityControlled)
        {
            _nativeFirstShaftOutput.SetOutputVelocity(velocity, isOutputVelocityControlled);
        }

        public void SetSecondOutputVelocity(float velocity,
                                            bool isOutputVelocityControlled)
        {
            _nativeSecondShaftOutput.SetOutputVelocity(velocity, isOutputVelocityControlled);
        }

        /// <summary>
        /// The same velocity and flag go to both shafts, because they share the differential's
        /// input side.
        /// </summary>
        public void SetInputVelocity(float velocity,
                                     bool isOutputVelocityControlled)
        {
            _nativeFirstShaftOutput.SetInputVelocity(velocity, isOutputVelocityControlled);
            _nativeSecondShaftOutput.SetInputVelocity(velocity, isOutputVelocityControlled);
        }

        /// <summary>
        /// Same weighting as UpdateInputVelocity, but taken over the shafts' stored input
        /// velocities without any ratio.
        /// </summary>
        public float GetInputVelocity()
        {
            return _nativeFirstShaftOutput.InputVelocity * _drivenCoefficientFirst +
                   _nativeSecondShaftOutput.InputVelocity * (1.0f - _drivenCoefficientFirst);
        }

        /// <summary>
        /// Reflects the carrier inertia back through the squared ratio, then removes the input
        /// anchor's own inertia so the input shaft only sees what lies beyond it. Example: 3.9 / 9
        /// − 0.2 ≈ 0.233. The ratio averages the two output anchor ratios and applies
        /// OutputInputRatio. The input shaft is taken by ref so that the caller's copy receives the
        /// update.
        /// </summary>
        internal void UpdateInputData(ref NativeShaft inputShaft)
        {
            UpdateGearInertias(inputShaft);

            var inertia = _carrierInertia / GetSquareGearRatio(DifferentialGearRatio.InputCarrier);
            inertia -= inputShaft.InputNativeShaftAnchor.Inertia;
            var invRatio = OutputInputRatio;
            var ratio = 0.5f * invRatio * (FirstOutputShaftOutputShaftAnchor.Ratio + SecondOutputShaftOutputShaftAnchor.Ratio);
            inputShaft.UpdateDataOutputAnchor(inertia, ratio);
        }

        /// <summary>
        /// The first output sees the whole carrier minus its own far-end anchor inertia. Its ratio
        /// chains InputOutputRatio with the input anchor's ratio. The input shaft is passed by
        /// value and is only read here.
        /// </summary>
        internal void UpdateFirstOutputData(NativeShaft inputShaft)
        {
            UpdateGearInertias(inputShaft);

            var inertia = _carrierInertia - FirstOutputShaftOutputShaftAnchor.Inertia;
            var ratio = InputOutputRatio * inputShaft.InputNativeShaftAnchor.Ratio;
            _nativeFirstShaftOutput.UpdateDataInputAnchor(inertia, ratio);
        }

        /// <summary>
        /// Mirrors UpdateFirstOutputData for the second output shaft.
        /// </summary>
        internal void UpdateSecondOutputData(NativeShaft inputShaft)
        {
            UpdateGearInertias(inputShaft);

            var inertia = _carrierInertia - SecondOutputShaftOutputShaftAnchor.Inertia;
            var ratio = InputOutputRatio * inputShaft.InputNativeShaftAnchor.Ratio;
            _nativeSecondShaftOutput.UpdateDataInputAnchor(inertia, ratio);
        }

        internal float GetGearRatio(DifferentialGearRatio ratioId)
        {
            return _gearRatioArrayBlobAssetReference.Value[(int)ratioId];
        }

        private float GetSquareGearRatio(DifferentialGearRatio ratioId)
        {
            return _squareGearRatioArrayBlobAssetReference.Value[(int)ratioId];
        }

        /// <summary>
        /// Only the cached carrier inertia is cleared. Ids, shafts, coefficients and blob
        /// references are kept.
        /// </summary>
        internal void Reset()
        {
            _carrierInertia = 0.0f;
        }

        internal void PostSetMotion()
        {

        }

        private MechanismIds _mechanismIds;

        private NativeShaft _nativeFirstShaftOutput;
        private NativeShaft _nativeSecondShaftOutput;

        private float _drivenCoefficientFirst;

        /// <summary>
        /// Cache written by UpdateGearInertias and read right after it in each Update*Data method.
        /// </summary>
        private float _carrierInertia;

        /// <summary>
        /// The three blob arrays are indexed by enum ordinals, and their references are copied in
        /// Init from the DifferentialRatios passed in.
        /// </summary>
        private BlobAssetReference<NativeArray<float>> _gearInertiaArrayBlobAssetReference;
        private BlobAssetReference<NativeArray<float>> _gearRatioArrayBlobAssetReference;
        private BlobAssetReference<NativeArray<float>> _squareGearRatioArrayBlobAssetReference;

        /// <summary>
        /// Set in ApplyData. UpdateOutputVelocity uses half of it as the output bias.
        /// </summary>
        private float _primacy;
    }
}
