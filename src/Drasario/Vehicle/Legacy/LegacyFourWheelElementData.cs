/*
 * Holds a serializable copy of a four-wheel element's settings: suspension-stop flag, two axle
 * entries, wheelbase, load and aero balances, aero and resistant-torque curves, aero wake data and
 * a parameter container. Convert fills it from a FourWheelElementData and hands nested parts to
 * their own Convert or Clone methods. It copies every curve through its keyframes, so each new
 * curve is a separate AnimationCurve object from the source's.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;


namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyFourWheelElementData : IData
    {
        [DtdSerializeField]
        bool _useSuspensionStops;


        [DtdSerializeField]
        List<LegacyAxleHubMechanismData> _axleDataArray = new List<LegacyAxleHubMechanismData>(2);


        [DtdSerializeField]
        float _wheelBase;


        [DtdSerializeField]
        float _loadBalancingRatio = 0.5f;


        [DtdSerializeField]
        float _centerOfMassLocalOffsetY = 0.0f;


        [DtdSerializeField]
        float _aeroLoadBalance = 0.5f;
        

        [DtdSerializeField]
        AnimationCurve _aeroLateralDampingInKgCurve = new AnimationCurve();


        [DtdSerializeField]
        AnimationCurve _aeroLoadInKgCurve = new AnimationCurve();


        [DtdSerializeField]
        AnimationCurve _aeroGroundLoadInKgCurve = new AnimationCurve();
        

        [DtdSerializeField]
        AnimationCurve _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = new AnimationCurve();


        [DtdSerializeField]
        AnimationCurve _resistantTorqueCoefficientAgainstAbsSlipRatioCurve = new AnimationCurve();


        [DtdSerializeField]
        LegacyAeroWakeData _aeroWakeData = new LegacyAeroWakeData();


        [DtdSerializeField]
        LegacyFourWheelElementParamsDataContainer _paramsDataContainer = new LegacyFourWheelElementParamsDataContainer();

        /// <summary>
        /// Overwrites this object's fields from the source. The source's AxleDataArray must hold at
        /// least two entries, because indices 0 and 1 are read unconditionally.
        /// </summary>
        internal void Convert(FourWheelElementData fourWheelElementData)
        {
            _useSuspensionStops = fourWheelElementData.UseSuspensionStops;
            // Clearing first keeps the list at two entries when Convert runs more than once,
            // instead of appending to the earlier ones.
            _axleDataArray.Clear();
            for (int axleId = 0; axleId < 2; axleId++)
            {
                LegacyAxleHubMechanismData axleDataArray = new LegacyAxleHubMechanismData();
                axleDataArray.Convert(fourWheelElementData.AxleDataArray[axleId]);
                _axleDataArray.Add(axleDataArray);
            }
            _wheelBase = fourWheelElementData.WheelBase;
            _loadBalancingRatio = fourWheelElementData.LoadBalancingRatio;
            _centerOfMassLocalOffsetY = fourWheelElementData.CenterOfMassLocalOffsetY;
            _aeroLoadBalance = fourWheelElementData.AeroLoadBalance;

            _aeroLateralDampingInKgCurve = new AnimationCurve(fourWheelElementData.AeroLateralDampingInKgCurve.keys);
            _aeroLoadInKgCurve = new AnimationCurve(fourWheelElementData.AeroLoadInKgCurve.keys);
            _aeroGroundLoadInKgCurve = new AnimationCurve(fourWheelElementData.AeroGroundLoadInKgCurve.keys);

            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = new AnimationCurve(fourWheelElementData.ResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve.keys);
            _resistantTorqueCoefficientAgainstAbsSlipRatioCurve = new AnimationCurve(fourWheelElementData.ResistantTorqueCoefficientAgainstAbsSlipRatioCurve.keys);

            // The wake data and the params container are filled in place, while the curves above
            // are replaced by new objects.
            _aeroWakeData.Convert(fourWheelElementData.AeroWakeData);
            _paramsDataContainer.Clone(fourWheelElementData.ParamsDataContainer);
        }
    }
}
