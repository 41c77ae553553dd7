/*
 * Copies a clutch's inertias, engage and disengage times and output shaft into a serializable
 * legacy form, converting the nested shaft data in place.
 */
using System;
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyClutchMechanismData : IData
    {
        [DtdSerializeField] private List<float> _inertiaList = new List<float>(2);
        [DtdSerializeField] private float _engagingTime;
        [DtdSerializeField] private float _disengagingTime;

        [DtdSerializeField] private LegacyShaftData _outputShaftData = new LegacyShaftData();

        internal void Convert(ClutchMechanismData clutchData)
        {
            // Clearing before AddRange makes a repeated Convert replace the inertias instead of
            // appending to them.
            _inertiaList.Clear();
            _inertiaList.AddRange(clutchData.Inertias);

            _engagingTime = clutchData.EngagingTime;
            _disengagingTime = clutchData.DisengagingTime;

            _outputShaftData.Convert(clutchData.OutputShaftData);
        }
    }
}
