/*
 * Serialized gearbox settings: gear inertias, reverse and neutral-to-handbrake times, automatic
 * shift coefficients, the allowed ratio range, the output shaft and a container of per-level
 * parameters. Clone builds a fresh inertia list and copies the scalar values, while the shaft and
 * the container copy into their existing objects. The parameter container is the one member with a
 * lifecycle here: OnPostDeserialize forwards to it, and OnPreRemove runs Dispose, which disposes
 * it.
 */
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class GearBoxMechanismData : MechanismData, IDisposable
    {
        #region Fields

        /// <summary>
        /// Starts empty with room for three entries; its values come from serialization or from
        /// Clone.
        /// </summary>
        [DtdSerializeField]
        private List<float> _gearInertias = new List<float>(3);

        [DtdSerializeField]
        private float _reverseTime;

        [DtdSerializeField]
        private float _autoShiftDownCoefficient;

        [DtdSerializeField]
        private float _autoShiftUpCoefficient;

        /// <summary>
        /// By default the allowed range runs from First to Sixth.
        /// </summary>
        [DtdSerializeField]
        private GearBoxRatio _minRatioId = GearBoxRatio.First;

        [DtdSerializeField]
        private GearBoxRatio _maxRatioId = GearBoxRatio.Sixth;

        [DtdSerializeField]
        private ShaftData _outputShaftData = new ShaftData();

        /// <summary>
        /// Defaults to 1.5.
        /// </summary>
        [DtdSerializeField]
        private float _neutralToHandBrakeActivationTime = 1.5f;

        /// <summary>
        /// This field and _endParamsData are hidden from the Unity Inspector yet carry
        /// DtdSerializeField, and no property exposes either of them.
        /// </summary>
        [HideInInspector]
        [DtdSerializeField]
        private GearBoxMechanismParamsData _startParamsData = new GearBoxMechanismParamsData();

        [HideInInspector]
        [DtdSerializeField]
        private GearBoxMechanismParamsData _endParamsData = new GearBoxMechanismParamsData();

        [DtdSerializeField]
        private GearBoxMechanismParamsDataContainer _paramsDataContainer = new GearBoxMechanismParamsDataContainer();

        #endregion Fields



        #region Properties

        public List<float> GearInertias
        {
            get { return _gearInertias; }
        }

        public float ReverseTime
        {
            get { return _reverseTime; }
        }

        public float AutoShiftDownCoefficient
        {
            get { return _autoShiftDownCoefficient; }
        }

		public float AutoShiftUpCoefficient
		{
			get { return _autoShiftUpCoefficient; }
		}

        public GearBoxRatio MinRatioId
        {
            get { return _minRatioId; }
        }

        public GearBoxRatio MaxRatioId
        {
            get { return _maxRatioId; }
        }

        public ShaftData OutputShaftData
        {
            get { return _outputShaftData; }
        }

        public GearBoxMechanismParamsDataContainer ParamsDataContainer
        {
            get { return _paramsDataContainer; }
        }

        public float NeutralToHandBrakeActivationTime
        {
            get { return _neutralToHandBrakeActivationTime; }
        }

        #endregion Properties



        #region Methods

        /// <summary>
        /// The argument must be a GearBoxMechanismData, because the as-cast gives null for other
        /// types and the first field read then throws. The inertia list is replaced by a new one,
        /// so a list obtained earlier from GearInertias keeps the old values.
        /// </summary>
        public void Clone(IData data)
        {
            var gearBoxMechanismData = data as GearBoxMechanismData;

            //Clone gear inertias
            _gearInertias = new List<float>();

            for (int iGearInertia = 0, count = gearBoxMechanismData._gearInertias.Count; iGearInertia < count; iGearInertia++)
            {
                _gearInertias.Add(gearBoxMechanismData._gearInertias[iGearInertia]);
            }

            _reverseTime = gearBoxMechanismData._reverseTime;

            _autoShiftDownCoefficient = gearBoxMechanismData._autoShiftDownCoefficient;
            _autoShiftUpCoefficient = gearBoxMechanismData._autoShiftUpCoefficient;

            _minRatioId = gearBoxMechanismData._minRatioId;
            _maxRatioId = gearBoxMechanismData._maxRatioId;

            _outputShaftData.Clone(gearBoxMechanismData._outputShaftData);

            _neutralToHandBrakeActivationTime = gearBoxMechanismData._neutralToHandBrakeActivationTime;

            _paramsDataContainer.Clone(gearBoxMechanismData._paramsDataContainer);
        }


        public override void OnPostDeserialize()
        {
            _paramsDataContainer.OnPostDeserialize();
        }

        /// <summary>
        /// Disposes the parameter container before the data is removed; the same release is also
        /// reachable directly through IDisposable.Dispose.
        /// </summary>
        public override void OnPreRemove()
        {
            Dispose();
        }

        public void Dispose()
        {
            _paramsDataContainer.Dispose();
        }

        public override void CreateNativeCurves()
        {

        }

        #endregion Methods
    }
}
