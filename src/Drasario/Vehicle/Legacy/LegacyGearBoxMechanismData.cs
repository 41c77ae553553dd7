/*
 * Serializable copy of a gearbox's settings: gear inertias, reverse time, ratio range, automatic
 * shift coefficients, output shaft data, neutral-to-handbrake time and a parameter container.
 * Convert copies these values from a GearBoxMechanismData. It clears the inertia list first, so
 * the list ends up holding only the source's entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;


namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyGearBoxMechanismData
    {
        [DtdSerializeField]
        List<float> _gearInertias = new List<float>(3);


        [DtdSerializeField]
        float _reverseTime = 1f;


        /// <summary>
        /// Together with _maxRatioId, bounds the ratio range. The defaults are First and Sixth.
        /// </summary>
        [DtdSerializeField]
        GearBoxRatio _minRatioId = GearBoxRatio.First;


        [DtdSerializeField]
        GearBoxRatio _maxRatioId = GearBoxRatio.Sixth;


        [DtdSerializeField]
        float _autoShiftDownCoefficient = 0;


        [DtdSerializeField]
        float _autoShiftUpCoefficient = 0;


        [DtdSerializeField]
        LegacyShaftData _outputShaftData = new LegacyShaftData();


        [DtdSerializeField]
        float _neutralToHandBrakeActivationTime = 1.5f;


        [DtdSerializeField]
        GearBoxMechanismParamsDataContainer _paramsDataContainer = new GearBoxMechanismParamsDataContainer();

        internal void Convert(GearBoxMechanismData gearBoxData)
        {
            _gearInertias.Clear();
            _gearInertias.AddRange(gearBoxData.GearInertias);
            
            _reverseTime = gearBoxData.ReverseTime;
            _autoShiftDownCoefficient = gearBoxData.AutoShiftDownCoefficient;
            _autoShiftUpCoefficient = gearBoxData.AutoShiftUpCoefficient;
            _minRatioId = gearBoxData.MinRatioId;
            _maxRatioId = gearBoxData.MaxRatioId;

            // The shaft object created with this instance is reused and filled in place by its own
            // Convert.
            _outputShaftData.Convert(gearBoxData.OutputShaftData);

            _neutralToHandBrakeActivationTime = gearBoxData.NeutralToHandBrakeActivationTime;

            // The container's Clone is given the source's container directly, since both have the
            // same container type.
            _paramsDataContainer.Clone(gearBoxData.ParamsDataContainer);
        }
    }
}
