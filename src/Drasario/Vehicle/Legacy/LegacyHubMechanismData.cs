/*
 * Serializable copy of a hub mechanism's settings: braking-control, ABS, handbrake and
 * traction-control flags, shaft anchor, direction, width, mass, friction-impulse combination and
 * degree-of-freedom values. Convert is virtual, so LegacyWheelHubMechanismData can add its wheel
 * fields after this base copy. The anchor object is filled in place rather than replaced.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;


namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyHubMechanismData : IData
    {
        [DtdSerializeField]
        bool _isBrakingControlEnabled;


        [DtdSerializeField]
        bool _isAbsControlEnabled;


        [DtdSerializeField]
        bool _isHandbrakeEnabled;


        [DtdSerializeField]
        bool _isTractionControlEnabled;


        [DtdSerializeField]
        LegacyShaftAnchorData _axleShaftAnchorData = new LegacyShaftAnchorData();


        [DtdSerializeField]
        float _direction = 1.0f;


        [DtdSerializeField]
        float _width = 0.0f;


        [DtdSerializeField]
        float _mass = 0.0f;


        [DtdSerializeField]
        float _frictionImpulsesCombination = 0.0f;


        /// <summary>
        /// Starts with capacity 2, but Convert replaces its contents with however many values the
        /// source's DegreeOfFreedom holds.
        /// </summary>
        [DtdSerializeField]
        List<float> _degreeOfFreedom = new List<float>(2);

        internal virtual void Convert(HubMechanismData hubMechanismData)
        {
            _isBrakingControlEnabled = hubMechanismData.IsBrakingControlEnabled;
            _isAbsControlEnabled = hubMechanismData.IsAbsControlEnabled;
            _isHandbrakeEnabled = hubMechanismData.IsHandbrakeEnabled;
            _isTractionControlEnabled = hubMechanismData.IsTractionControlEnabled;

            _axleShaftAnchorData.Convert(hubMechanismData.AxleShaftAnchorData);
            _direction = hubMechanismData.Direction;
            _width = hubMechanismData.Width;
            _mass = hubMechanismData.Mass;
            _frictionImpulsesCombination = hubMechanismData.FrictionImpulsesCombination;

            // Clearing first keeps repeated conversions from appending to earlier values.
            _degreeOfFreedom.Clear();
            _degreeOfFreedom.AddRange(hubMechanismData.DegreeOfFreedom);
        }
    }
}
