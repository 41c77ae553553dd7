/*
 * Holds one engineer entry of a shop's default layout: an engineer description id plus a gender
 * choice that defaults to Random, both serialized through DtdSerializeField and hidden from the
 * inspector. PerformanceShopDefaultLayoutSettings compares its engineer lists entry by entry with
 * this Equals.
 */
using Drasario.Core;

using System;

using Drasario.Serialization;

using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{

    /// <summary>
    /// Wrapper class to serialize engineer settings in layouts.
    /// </summary>
    [Serializable]
    public class DefaultLayoutEngineerSettings
    {

        [DtdSerializeField]
        [HideInInspector]
        private UniqueId                                    _engineerDescUID                        = UniqueId.Invalid;
        public UniqueId                                     EngineerDescUID                         {get { return _engineerDescUID; }}

        /// <summary>
        /// Random is the first member, so it is also the enum's default value.
        /// </summary>
        public enum EngineerGenderType
        {
            Random ,
            Male ,
            Female
        }

        [DtdSerializeField]
        [HideInInspector]
        private EngineerGenderType                          _engineerGender                         = EngineerGenderType.Random;
        public EngineerGenderType                           EngineerGender                          {get { return _engineerGender;}}

        public override bool Equals(object obj)
        {
            if(obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            DefaultLayoutEngineerSettings o = obj as DefaultLayoutEngineerSettings;

            // Only the description id is compared, so entries that differ just in gender count as
            // equal.
            if( !_engineerDescUID.Equals(o._engineerDescUID))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
