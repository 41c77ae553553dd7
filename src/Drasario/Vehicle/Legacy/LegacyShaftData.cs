/*
 * Two serializable classes: LegacyShaftAnchorData holds one inertia value, and LegacyShaftData
 * holds an input and an output anchor. LegacyShaftData.Convert fills both anchors in place from a
 * ShaftData by calling each anchor's Convert. The anchor objects created at construction are
 * therefore kept across conversions.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;
using Unity.Burst;


namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyShaftAnchorData : IData
    {
        [DtdSerializeField]
        float _inertia;

        public float Inertia
        {
            get
            {
                return _inertia;
            }
        }

        internal void Convert(ShaftAnchorData shaftAnchorData)
        {
            _inertia = shaftAnchorData.Inertia;
        }
    }


    [Serializable]
    public class LegacyShaftData : IData
    {

        /// <summary>
        /// Returns the same anchor object that Convert fills, so callers holding it see later
        /// conversions.
        /// </summary>
        public LegacyShaftAnchorData InputShaftAnchorData
        {
            get
            {
                return _inputShaftAnchorData;
            }
        }


        public LegacyShaftAnchorData OutputShaftAnchorData
        {
            get
            {
                return _outputShaftAnchorData;
            }
        }


        [DtdSerializeField]
        LegacyShaftAnchorData _inputShaftAnchorData = new LegacyShaftAnchorData();

        
        [DtdSerializeField]
        LegacyShaftAnchorData _outputShaftAnchorData = new LegacyShaftAnchorData();

        internal void Convert(ShaftData shaftData)
        {
            _inputShaftAnchorData.Convert(shaftData.InputShaftAnchorData);
            _outputShaftAnchorData.Convert(shaftData.OutputShaftAnchorData);
        }
    }
}
